/*
 * Registers and starts a Media Foundation software virtual camera for the current user and the
 * current session, backed by the COM media source named by EffectiveClsid. Start first checks the
 * registry for that CLSID, then runs MFStartup, MFCreateVirtualCamera and IMFVirtualCamera.Start
 * in that order, and throws on any negative HRESULT. _camera and _mfStartupCalled record how far
 * Start got. Stop and Dispose use them to undo only the completed steps, logging failures instead
 * of throwing. Log lines carry the sanitized channel id that Start sets.
 */
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Windows.VCam.Native;
using CallaVia.Studio.VCamSource.Protocol;
using CoreDevelopmentEnvironment = CallaVia.Studio.Core.DevelopmentEnvironment;

namespace CallaVia.Studio.Engine.Windows.VCam;

/// <summary>
/// Host wrapper around MFCreateVirtualCamera.
/// Sequence: MFStartup → MFCreateVirtualCamera → IMFVirtualCamera.Start().
/// The registered CLSID can be overridden through the VCAM_CLSID_OVERRIDE development variable.
/// </summary>
public sealed class DefaultMfVirtualCameraHost : IMfVirtualCameraHost
{
    /// <summary>
    /// Computed once when the type initializes. An empty override fails the Length &gt; 0 pattern
    /// and falls back to the built-in value. The registry probe and the create call both read this
    /// field, so they always name the same CLSID.
    /// </summary>
    private static readonly string EffectiveClsid =
        CoreDevelopmentEnvironment.GetVariable("VCAM_CLSID_OVERRIDE") is { Length: > 0 } overrideClsid
            ? overrideClsid
            : "69e48efc-0bd6-46e2-8142-ace37695e6ed";

    /// <summary>
    /// Holds "unassigned" until Start runs. It is written and read with Volatile so that log calls
    /// on other threads, such as a thread-pool Stop, see the current id.
    /// </summary>
    private string _channelId = "unassigned";

    private void Log(string message) => VCamLog.WriteHost(
        $"[MfVirtualCameraHost] channel={Volatile.Read(ref _channelId)} {message}");

    private nint _camera;
    private bool _mfStartupCalled;

    public bool IsAvailable => IsClsidRegistered();

    public void Start(string displayName)
    {
        // Stop clears the pointer, so a started host can be started again only after Stop.
        if (_camera != IntPtr.Zero) throw new InvalidOperationException("Virtual camera already started");

        // The id is set before any other step, so log lines from a Start that fails early still
        // carry it.
        Volatile.Write(ref _channelId, VCamProtocol.SanitizeChannelId(displayName));
        Log("Start");

        // Failing to prepare Frame Server log access only produces a warning; startup continues.
        if (!VCamLog.PrepareFrameServerAccess())
        {
            DiagnosticsLogger.Warn(
                nameof(DefaultMfVirtualCameraHost),
                "Unable to prepare Frame Server log access in %ProgramData%\\CallaVia\\Studio\\Logs.");
        }

        // The registry check comes before MFStartup, so a missing registration throws with no MF
        // state to shut down.
        if (!IsClsidRegistered())
        {
            throw new InvalidOperationException(
                "Virtual Camera COM DLL не зарегистрирован. Запустите setup\\windows\\vcam-install.cmd как admin.");
        }

        Log("MFStartup begin");
        var hr = MfNative.MFStartup(MfNative.MF_VERSION, MfNative.MFSTARTUP_FULL);
        Log($"MFStartup returned hr=0x{hr:X8}");
        if (hr < 0) throw new InvalidOperationException($"MFStartup failed with HRESULT 0x{hr:X8}");
        // Set only after MFStartup succeeds, so Stop calls MFShutdown only to balance a successful
        // startup.
        _mfStartupCalled = true;

        Log("MFCreateVirtualCamera begin");
        // The CLSID is wrapped in braces here. The zero pointer and zero count pass no category
        // list.
        hr = MfNative.MFCreateVirtualCamera(
            MFVirtualCameraType.SoftwareCameraSource,
            MFVirtualCameraLifetime.Session,
            MFVirtualCameraAccess.CurrentUser,
            displayName,
            "{" + EffectiveClsid + "}",
            IntPtr.Zero,
            0,
            out _camera);
        Log($"MFCreateVirtualCamera returned hr=0x{hr:X8}");
        if (hr < 0) throw new InvalidOperationException($"MFCreateVirtualCamera failed with HRESULT 0x{hr:X8}");
        // Turns a success HRESULT with a null camera into an error, so Start never returns
        // normally without a camera pointer.
        if (_camera == IntPtr.Zero) throw new InvalidOperationException("MFCreateVirtualCamera returned S_OK but null pointer");

        Log("IMFVirtualCamera.Start begin");
        // If Start fails here, _camera is still set, and a later Stop removes and releases it.
        hr = IMFVirtualCameraVTable.Start(_camera, IntPtr.Zero);
        Log($"IMFVirtualCamera.Start returned hr=0x{hr:X8}");
        if (hr < 0) throw new InvalidOperationException($"IMFVirtualCamera.Start failed with HRESULT 0x{hr:X8}");

        Log("Virtual camera registered and started");
    }

    /// <summary>
    /// Проверяет, что у COM DLL есть InprocServer32 в HKEY_CLASSES_ROOT.
    /// </summary>
    private static bool IsClsidRegistered()
    {
        // In this verbatim interpolated string, the doubled braces emit literal braces around the
        // CLSID, giving CLSID\{<clsid>}\InprocServer32.
        var keyPath = $@"CLSID\{{{EffectiveClsid}}}\InprocServer32";
        // Any nonzero Win32 status, such as not found or access denied, counts as unregistered.
        // The key is closed at once because only its existence matters.
        if (MfNative.RegOpenKeyEx(MfNative.HKEY_CLASSES_ROOT, keyPath, 0, MfNative.KEY_READ, out var key) != 0)
            return false;
        if (key == IntPtr.Zero) return false;
        MfNative.RegCloseKey(key);
        return true;
    }

    /// <summary>
    /// Removes the virtual camera, releases the IMFVirtualCamera handle and shuts MF down.
    /// Any failure is logged via DiagnosticsLogger instead of being thrown.
    /// </summary>
    public void Stop()
    {
        Log("Stop begin");
        // Remove and Release each have their own guard, so Release still runs when Remove fails.
        // The pointer is cleared either way, so a second Stop does not release it again.
        if (_camera != IntPtr.Zero)
        {
            try
            {
                IMFVirtualCameraVTable.ThrowOnError(IMFVirtualCameraVTable.Remove(_camera), "Stop");
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn(nameof(DefaultMfVirtualCameraHost), $"IMFVirtualCamera.Remove failed (камера-фантом останется до logout): {ex.Message}");
            }

            try
            {
                IMFVirtualCameraVTable.Release(_camera);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn(nameof(DefaultMfVirtualCameraHost), $"IMFVirtualCamera.Release failed: {ex.Message}");
            }
            _camera = IntPtr.Zero;
        }

        if (_mfStartupCalled)
        {
            try
            {
                var hr = MfNative.MFShutdown();
                Log($"MFShutdown returned hr=0x{hr:X8}");
                IMFVirtualCameraVTable.ThrowOnError(hr, "Stop");
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn(nameof(DefaultMfVirtualCameraHost), $"MFShutdown failed (MF-runtime refcount останется несимметричным): {ex.Message}");
            }
            // Cleared even when MFShutdown failed, so repeated Stop calls shut MF down at most
            // once per successful MFStartup.
            _mfStartupCalled = false;
        }
        Log("Stop returned");
    }

    /// <summary>
    /// After an earlier Stop both guards are cleared, so Dispose only writes the begin and end log
    /// lines.
    /// </summary>
    public void Dispose() => Stop();
}
