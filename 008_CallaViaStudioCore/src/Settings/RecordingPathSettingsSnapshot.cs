/*
 * Immutable view of the recording path settings: the stored value, the resolved directory, preview
 * and search root, and the validation state.
 */
namespace CallaVia.Studio.Core.Settings;

public sealed record RecordingPathSettingsSnapshot(
    string ConfigurationToken, RecordingPathValue Values, bool ConfigurationRecognized,
    bool PersistenceConfigured, bool GroupByAppSession, string EffectiveDirectory,
    string ResolvedPreview, string SearchRoot, string ValidationCode, bool FilesystemAssessed = false)
    : IStudioSettingsSnapshot;
