/*
 * Lets a picker apply a background preset by its id, reporting success as a bool.
 */
namespace CallaVia.Studio.Services.AiImages;

public interface IChromaBackgroundPickerTarget
{
    Task<bool> ApplyPresetAsync(string presetId, CancellationToken ct);
}
