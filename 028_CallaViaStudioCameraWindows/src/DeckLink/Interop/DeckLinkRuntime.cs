using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CallaVia.Studio.Camera.Windows.DeckLink.Interop;

/// <summary>
/// Владелец COM-объекта за сгенерированной оберткой; Dispose освобождает его ровно один раз
/// через FinalRelease.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ComRef<T>(T value) : IDisposable where T : class
{
    /// <summary>
    /// Nulled on Dispose so a second Dispose does nothing and Value throws afterwards.
    /// </summary>
    private T? _value = value;

    public T Value => _value ?? throw new ObjectDisposedException(typeof(T).Name);

    public TOther? As<TOther>() where TOther : class => Value as TOther;

    public void Dispose()
    {
        if (_value is not null)
        {
            ((ComObject)(object)_value).FinalRelease();
            _value = null;
        }
    }
}

/// <summary>
/// Общие вызовы runtime-а DeckLink: CoCreateInstance классов iterator и API information,
/// поиск зарегистрированного сервера и обертывание сырых указателей в <see cref="ComRef{T}"/>.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class DeckLinkRuntime
{
    public const int S_OK = 0;
    public const int S_FALSE = 1;

    /// <summary>
    /// Only in-process servers are requested; the server path comes from the InprocServer32 key.
    /// </summary>
    private const uint ClsctxInprocServer = 1;
    private const uint CoinitMultithreaded = 0;

    private static readonly StrategyBasedComWrappers Wrappers = new();

    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(in Guid clsid, nint outer, uint context, in Guid iid, out nint instance);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoInitializeEx(nint reserved, uint coInit);

    public static readonly Guid ClsidIterator = new("ba6c6f44-6da5-4dce-94aa-ee2d1372a676");

    public static readonly Guid ClsidApiInformation = new("263ca19f-ed09-482e-9f9d-84005783a237");

    public static readonly Guid IidVideoBuffer = new("ccb4b64a-5c86-4e02-b778-885d352709fe");

    public static string Hr(int hr) => $"0x{(uint)hr:X8}";

    public static string? FindRegisteredServer()
    {
        using RegistryKey? key = Registry.ClassesRoot.OpenSubKey(
            $@"CLSID\{{{ClsidIterator}}}\InprocServer32");
        // The default value of the key is the server DLL path; returns null when the class is not
        // registered.
        return key?.GetValue(null) as string;
    }

    public static ComRef<T> Create<T>(Guid clsid) where T : class
    {
        // The result is ignored, because the thread may already be initialised, possibly in
        // another apartment mode; CoCreateInstance below reports any real failure.
        CoInitializeEx(nint.Zero, CoinitMultithreaded);
        Guid iid = typeof(T).GUID;
        // A failing HRESULT throws here, so Take never gets a zero pointer from this path.
        Marshal.ThrowExceptionForHR(CoCreateInstance(in clsid, nint.Zero, ClsctxInprocServer, in iid, out nint instance));
        return Take<T>(instance);
    }

    /// <summary>
    /// Принимает владение сырым указателем: обертка держит собственную ссылку,
    /// поэтому переданная ссылка освобождается сразу после ее создания.
    /// </summary>
    public static ComRef<T> Take<T>(nint owned) where T : class
    {
        // Zero is rejected before the wrapper is built, so the finally below never releases a null
        // pointer.
        ArgumentOutOfRangeException.ThrowIfZero(owned);

        try
        {
            // UniqueInstance gives each call its own wrapper, so disposing one ComRef never
            // affects another.
            return new((T)Wrappers.GetOrCreateObjectForComInstance(owned, CreateObjectFlags.UniqueInstance));
        }
        finally
        {
            // The wrapper has AddRef'd the pointer itself, so the caller's reference is released
            // even when the cast throws.
            Marshal.Release(owned);
        }
    }

    /// <summary>Не забирает владение: ссылка <c>borrowed</c> остается у вызывающей стороны.</summary>
    public static ComRef<T> Borrow<T>(nint borrowed) where T : class
    {
        ArgumentOutOfRangeException.ThrowIfZero(borrowed);
        // No Release here: the wrapper's own reference is dropped on Dispose and the caller keeps
        // its reference.
        return new((T)Wrappers.GetOrCreateObjectForComInstance(borrowed, CreateObjectFlags.UniqueInstance));
    }
}
