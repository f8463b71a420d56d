namespace CallaVia.Studio.Services;

/// <summary>
/// The two Corrupt members tell whether a corrupt settings file could be preserved; Loaded is the
/// default value.
/// </summary>
enum AppSettingsLoadStatus
{
    Loaded,
    Missing,
    /// <summary>A clean first run: defaults, nothing on disk yet.</summary>
    CleanDefaults = Missing,
    CorruptPreserved,
    CorruptPreservationFailed,
    Unreadable
}
