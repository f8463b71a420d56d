using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Security;
using CallaVia.Studio.Camera.Windows.DeckLink.Interop;

namespace CallaVia.Studio.Camera.Windows.DeckLink;

/// <summary>
/// The installed runtime's answer to "can DeckLink work here".
/// </summary>
/// <param name="IsAvailable">
/// True when servers activate and every required interface is present — the
/// only state in which offering a DeckLink path is honest.
/// </param>
/// <param name="Detail">
/// Why, in a sentence a support log can carry: which SDK version the driver
/// ships, which interface is missing, or which verb failed.
/// </param>
/// <param name="Version">The installed Blackmagic Desktop Video version text, when one was reported.</param>
public sealed record DeckLinkRuntimeStatus(
    bool IsAvailable,
    string Detail,
    string? Version);

/// <summary>
/// The runtime preflight: evaluated once and cached, so a path an
/// incompatible driver cannot use is never offered.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DeckLinkRuntimeGate
{
    /// <summary>
    /// The oldest API version accepted: 14.3 (<c>0x0E030000</c>).
    /// </summary>
    internal const long MinimumApiVersion = 0x0E030000L;

    /// <summary>
    /// Lazy defaults to thread-safe execution-and-publication, so concurrent first readers all get
    /// the same single evaluation.
    /// </summary>
    private static readonly Lazy<DeckLinkRuntimeStatus> s_status = new(Evaluate);

    /// <summary>
    /// The cached verdict. Evaluated on first use: runtime absence is the
    /// normal case on machines without the driver, so this must never throw
    /// and never starts the loader until something asks.
    /// </summary>
    public static DeckLinkRuntimeStatus Status => s_status.Value;

    /// <summary>
    /// Every failure is returned as a status value, because the Status contract must never throw.
    /// </summary>
    private static DeckLinkRuntimeStatus Evaluate()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new DeckLinkRuntimeStatus(
                false,
                "DeckLink SDK в этой сборке поддерживается только на Windows.",
                null);
        }

        string? path;
        try
        {
            path = DeckLinkRuntime.FindRegisteredServer();
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException)
        {
            return Fail($"Не удалось прочитать регистрацию Blackmagic Desktop Video: {exception.Message}", null);
        }

        if (path is null)
        {
            return Fail("Blackmagic Desktop Video не установлен: DeckLink недоступен.", null);
        }

        // The file version is read before the conformance check, so every later failure message
        // can name the installed version.
        string? version = File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion : null;
        TypeLibConformance.Result conformance;
        try
        {
            // The loaded type library is compared against the interface layouts this build calls
            // through. Any throw from it counts as a failure of the gate.
            conformance = TypeLibConformance.Check(path);
        }
        catch (Exception exception)
        {
            // A server that will not even load its own type library is the driver's own fault state — the
            // runtime gate names it as a gate failure.
            return Fail($"Не удалось прочитать интерфейсы Blackmagic Desktop Video {version}: {exception.Message}", version);
        }

        // Installed-runtime conformance gate: a driver whose interfaces drifted (an inserted method that
        // renumbers everything after it, an added parameter) would be called at the wrong slots. We refuse to
        // offer the path rather than misbehave at runtime, and say how many interfaces moved.
        if (conformance.Mismatches.Count > 0)
        {
            Trace.TraceWarning($"[DeckLinkRuntimeGate] type library mismatches: {string.Join("; ", conformance.Mismatches)}");
            return Fail($"Blackmagic Desktop Video {version} не поддерживается этой версией CallaVia: интерфейсы runtime не совпадают " +
                        $"с ожидаемыми ({conformance.Mismatches.Count} расхождений).", version);
        }

        try
        {
            using var api = DeckLinkRuntime.Create<IDeckLinkAPIInformation>(DeckLinkRuntime.ClsidApiInformation);
            // The version number is taken from the integer result, not parsed from the text. The
            // text is only used for display.
            int hr = api.Value.GetInt(BMDDeckLinkAPIInformationID.APIVersion, out long encoded);
            api.Value.GetString(BMDDeckLinkAPIInformationID.APIVersion, out string? text);

            // A driver that cannot report its API version, or reports one older
            // than the minimum, is refused rather than misbehaving.
            if (hr != DeckLinkInterfaces.S_OK || encoded < MinimumApiVersion)
            {
                // A failed query counts as too old, because an unknown version cannot be shown to
                // meet 0x0E030000.
                return Fail(
                    $"Blackmagic Desktop Video {text ?? version} слишком старый: нужен 14.3 или новее.",
                    text ?? version);
            }

            return new DeckLinkRuntimeStatus(true, $"Blackmagic Desktop Video {text}", text);
        }
        catch (Exception exception)
        {
            // Activating the runtime object or calling it can throw once it is registered. Any
            // such throw is turned into an unavailable status.
            return Fail($"Blackmagic Desktop Video не отвечает: {exception.Message}", version);
        }
    }

    /// <summary>
    /// Every refusal is both traced and returned, so the support log records the same sentence the
    /// caller receives.
    /// </summary>
    private static DeckLinkRuntimeStatus Fail(string detail, string? version)
    {
        Trace.TraceWarning($"[DeckLinkRuntimeGate] {detail}");
        return new DeckLinkRuntimeStatus(false, detail, version);
    }
}
