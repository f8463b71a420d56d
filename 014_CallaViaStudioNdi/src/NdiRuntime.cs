/*
 * Starts the native NDI library once, in the constructor, and records whether it can be used.
 * Failures set IsAvailable to false with a readable UnavailableReason instead of throwing, so
 * callers should check IsAvailable before using NDI. Dispose shuts the library down only if
 * startup succeeded.
 */
using System;
using System.Runtime.InteropServices;
using NewTek;

namespace CallaVia.Studio.Ndi;

/// <summary>
/// Обёртка над <see cref="NDIlib"/> (статические методы) — инициализация/деинициализация
/// NDI runtime.
/// </summary>
public sealed class NdiRuntime : INdiRuntime, IDisposable
{
    /// <summary>
    /// Set only after initialize() returns true, so destroy() is never called for a library that
    /// never started.
    /// </summary>
    private bool _initialized;

    public bool IsAvailable { get; }

    public string? UnavailableReason { get; }

    public NdiRuntime()
    {
        // NDI SDK для Windows ARM64 не поставляется — без NDI приложение должно оставаться рабочим.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
        {
            UnavailableReason = "NDI SDK не поддерживает Windows ARM64.";
            IsAvailable = false;
            return;
        }

        try
        {
            // The CPU check runs before initialize(), so an unsupported processor never reaches
            // native startup.
            if (!NDIlib.is_supported_CPU())
            {
                UnavailableReason = "CPU не поддерживается NDI SDK (требуется SSE4.2).";
                IsAvailable = false;
                return;
            }

            if (!NDIlib.initialize())
            {
                UnavailableReason = "NDIlib.initialize() вернул false.";
                IsAvailable = false;
                return;
            }

            _initialized = true;
            IsAvailable = true;
        }
        catch (DllNotFoundException exception)
        {
            UnavailableReason = $"NDI runtime не найден (Processing.NDI.Lib.x64.dll): {exception.Message}";
            IsAvailable = false;
        }
        catch (Exception exception)
        {
            UnavailableReason = $"Ошибка инициализации NDI runtime: {exception.Message}";
            IsAvailable = false;
        }
    }

    public void Dispose()
    {
        if (_initialized)
        {
            NDIlib.destroy();
            // Clearing the flag makes a second Dispose do nothing.
            _initialized = false;
        }
    }
}
