/*
 * Keeps the process-wide chromakey flag in GlobalCameraEffectState and the persisted AppSettings
 * value in step. It seeds the flag from settings on construction and notifies listeners when the
 * flag flips.
 */
using System;
using CallaVia.Studio.Camera;

namespace CallaVia.Studio.Services.CameraSources;

/// <summary>
/// Owns the app-wide camera chromakey enablement.
/// </summary>
public sealed class ChromakeyControlService
{
    readonly AppSettings _settings;

    public ChromakeyControlService(AppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        GlobalCameraEffectState.ChromakeyEnabled = settings.GlobalChromakeyEnabled;
    }

    public bool IsEnabled => GlobalCameraEffectState.ChromakeyEnabled;

    public event System.EventHandler? StateChanged;

    public void SetEnabled(bool enabled)
    {
        // Compared before the write so StateChanged fires only when the live flag really changes;
        // settings are compared separately and saved only when they differ.
        var changed = IsEnabled != enabled;
        GlobalCameraEffectState.ChromakeyEnabled = enabled;

        if (_settings.GlobalChromakeyEnabled != enabled)
        {
            _settings.GlobalChromakeyEnabled = enabled;
            _settings.Save();
        }

        if (changed)
        {
            StateChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }

    public void Toggle()
    {
        SetEnabled(!IsEnabled);
    }
}
