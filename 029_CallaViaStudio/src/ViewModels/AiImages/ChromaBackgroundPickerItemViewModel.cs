/*
 * Builds one entry in a list of chroma-key backgrounds from a preset. It copies the preset's id,
 * looks up a localized display name, and tries to decode the thumbnail file into a bitmap. A
 * thumbnail that fails to load is logged as a warning and leaves Preview null, so construction
 * still succeeds.
 */
using System;

using Avalonia.Media.Imaging;

using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels.AiImages;

/// <summary>
///         Элемент списка выбора фонов для chroma key в круге камеры.
///         Владеет декодированной миниатюрой и освобождает её при <see cref="Dispose"/>.
/// </summary>
public sealed class ChromaBackgroundPickerItemViewModel : BaseViewModel, IDisposable
{
    private bool _isSelected;
    private bool _disposed;

        public ChromaBackgroundPickerItemViewModel(CameraBackgroundPreset preset)
        {
            // A null preset throws before any field is set.
            ArgumentNullException.ThrowIfNull(preset);

            Id = preset.Id;
            Name = LocalizationManager.Instance.Get(preset.LocalizationKey);

            // Any exception from decoding is caught, so a missing or corrupt thumbnail file still
            // yields a usable item.
            try
            {
                Preview = new Bitmap(preset.ThumbnailPath);
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Warn("CameraBackgroundPicker",
                    "Не удалось загрузить миниатюру " + preset.Id + ": " + ex.Message);
            }
        }

    public string Id { get; }

    public string Name { get; }

    public Bitmap? Preview { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public void Dispose()
    {
        // Repeated Dispose calls return early, so the bitmap is disposed at most once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Preview?.Dispose();
    }
}
