/*
 * Turns PDF, PPTX and JPRES files into scenes, with a Can* check for each format. The PDF and PPTX
 * imports take a resourcesPath, report progress as (current, total) pairs and can be cancelled.
 * Their Get*PreviewAsync methods return a first-page Avalonia bitmap or null. PPTX import has an
 * overload that accepts the same PdfImportSettings type as PDF import. The format-specific
 * services are also exposed through PdfImportService and PptxImportService.
 */
using Avalonia.Media.Imaging;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Models;
using CallaVia.Studio.Services.DocumentImport;

namespace CallaVia.Studio.Services;

/// <summary>
/// 项目导入服务接口
/// </summary>
public interface IProjectImportService
{
    /// <summary>
    /// PDF主要导入功能（智能转换）
    /// </summary>
    Task<List<Scene>> ImportPdfAsSlidesAsync(string pdfFilePath, string resourcesPath, PdfImportSettings settings, IProgress<(int current, int total)>? progress = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// 检查文件是否支持PDF导入
    /// </summary>
    bool CanImportPdf(string filePath);
    
    /// <summary>
    /// 获取PDF第一页预览图
    /// </summary>
    Task<Bitmap?> GetPdfPreviewAsync(string pdfFilePath);
    
    /// <summary>
    /// PPTX导入
    /// </summary>
    Task<List<Scene>> ImportPptxAsSlidesAsync(string pptxFilePath, string resourcesPath, IProgress<(int current, int total)>? progress = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// PPTX导入（带导入设置）
    /// </summary>
    Task<List<Scene>> ImportPptxAsSlidesAsync(string pptxFilePath, string resourcesPath, PdfImportSettings settings, IProgress<(int current, int total)>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the PDF and PPTX imports, this returns an ImportedPresentation rather than a list of
    /// scenes. It takes no progress reporter and no cancellation token.
    /// </summary>
    Task<ImportedPresentation> ImportJpresAsSlidesAsync(
        string jpresFilePath,
        string resourcesPath);

    /// <summary>
    /// The JPRES counterpart of CanImportPdf and CanImportPptx, taking only the file path.
    /// </summary>
    bool CanImportJpres(string filePath);

    /// <summary>
    /// 检查文件是否支持PPTX导入
    /// </summary>
    bool CanImportPptx(string filePath);
    
    /// <summary>
    /// 获取PPTX第一页预览图
    /// </summary>
    Task<Bitmap?> GetPptxPreviewAsync(string pptxFilePath);
    
    /// <summary>
    /// 获取PDF导入服务
    /// </summary>
    IPdfImportService PdfImportService { get; }
    
    /// <summary>
    /// 获取PPTX导入服务
    /// </summary>
    IPptxImportService PptxImportService { get; }
}
