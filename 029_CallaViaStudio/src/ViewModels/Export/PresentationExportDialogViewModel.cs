/*
 * Backs an export dialog by mapping a dropdown index to a presentation export format and deriving
 * flags from it. Index 0–3 selects a format and any other value clears it; the private format
 * setter then re-announces the index and each dependent flag, so bound controls refresh together.
 */
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels.Export;

/// <summary>
/// 演示文稿导出弹窗 ViewModel:提供导出格式下拉（索引 <-> 格式枚举）。
/// </summary>
public sealed class PresentationExportDialogViewModel : BaseViewModel
{
    private PresentationExportFormat? _selectedFormat;

    public PresentationExportFormat? SelectedFormat
    {
        get => _selectedFormat;
        private set
        {
            // SetProperty returns true only on an actual change, so dependent notifications fire
            // only then.
            if (SetProperty(ref _selectedFormat, value))
            {
                OnPropertyChanged(nameof(SelectedFormatIndex));
                OnPropertyChanged(nameof(CanExport));
                OnPropertyChanged(nameof(IsPdf));
                OnPropertyChanged(nameof(CanCompressImages));
            }
        }
    }

    public int SelectedFormatIndex
    {
        // No format reads back as -1.
        get => SelectedFormat switch
        {
            PresentationExportFormat.Pdf => 0,
            PresentationExportFormat.Pptx => 1,
            PresentationExportFormat.Vlsp => 2,
            PresentationExportFormat.Jpres => 3,
            _ => -1
        };
        // For example, index 4 or -1 yields null, so CanExport becomes false.
        set => SelectedFormat = value switch
        {
            0 => PresentationExportFormat.Pdf,
            1 => PresentationExportFormat.Pptx,
            2 => PresentationExportFormat.Vlsp,
            3 => PresentationExportFormat.Jpres,
            _ => null
        };
    }

    public bool CanExport => SelectedFormat != null;
    public bool IsPdf => SelectedFormat == PresentationExportFormat.Pdf;

    /// <summary>图片压缩仅在 JPRES 与 PDF 格式下可用。</summary>
    public bool CanCompressImages => SelectedFormat is PresentationExportFormat.Jpres or PresentationExportFormat.Pdf;

    private bool _compressImages;

    /// <summary>导出时是否压缩图片。</summary>
    public bool CompressImages
    {
        get => _compressImages;
        // Changing format leaves this value as is, even when CanCompressImages turns false.
        set => SetProperty(ref _compressImages, value);
    }
}
