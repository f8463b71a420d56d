/*
 * Turns an EPUB into printed PDF chapters and serves their pages either as PNG images or as
 * editable scenes. OpenAsync loads each chapter in a browser renderer, runs ReadinessScript,
 * prints the chapter to a temporary PDF and keeps each path with its page count. ReadPage and
 * ImportEditableAsync both map a book-wide page number onto that chapter list by subtracting page
 * counts in order. The temporary directory belongs to the instance and is deleted by Dispose.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using PDFtoImage;
using UglyToad.PdfPig;
using CallaVia.Studio.Browser;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Models;
using Stretch = Avalonia.Media.Stretch;

namespace CallaVia.Studio.Services.DocumentImport.Books;

internal sealed class EpubPageDocument : IBookPageDocument
{
    private readonly string _directory;
    /// <summary>
    /// Chapter PDFs in reading order with their page counts; their sum equals PageCount.
    /// </summary>
    private readonly List<(string Pdf, int Pages)> _chapters;

    /// <summary>
    /// Fails on an XML parse error, forces eager loading and decoding of all images, waits for
    /// fonts, and returns JSON with the font families that failed to load plus a viewport size
    /// taken from the viewport meta tag, else the root SVG's viewBox or size, else 0.
    /// </summary>
    private const string ReadinessScript =
        "(async () => {\n" +
        "    if (document.querySelector('parsererror')) throw new Error('Invalid EPUB XHTML');\n" +
        "    const images = Array.from(document.images || []);\n" +
        "    for (const image of images) image.loading = 'eager';\n" +
        "    await Promise.all(images.map(image => image.decode()));\n" +
        "    await document.fonts.ready;\n" +
        "    const fonts = Array.from(document.fonts).filter(font => font.status === 'error').map(font => font.family);\n" +
        "    const viewport = document.querySelector('meta[name=\"viewport\"]')?.content || '';\n" +
        "    const svg = document.documentElement.localName === 'svg' ? document.documentElement : null;\n" +
        "    const width = Number(viewport.match(/width\\s*=\\s*([\\d.]+)/i)?.[1] || svg?.viewBox?.baseVal?.width || svg?.width?.baseVal?.value || 0);\n" +
        "    const height = Number(viewport.match(/height\\s*=\\s*([\\d.]+)/i)?.[1] || svg?.viewBox?.baseVal?.height || svg?.height?.baseVal?.value || 0);\n" +
        "    return JSON.stringify({width, height, fonts});\n" +
        "})()";

    internal EpubPageDocument(string directory,List<(string, int)> chapters,int count,IReadOnlyList<string> substitutedFonts)
    { _directory=directory; _chapters=chapters; PageCount=count; SubstitutedFonts=substitutedFonts; }

    public int PageCount { get; }
    public bool CanReuseAfterCancellation => true;
    public IReadOnlyList<string> SubstitutedFonts { get; }

    internal static async Task<IBookPageDocument> OpenAsync(string path,CancellationToken cancellationToken)
    {
        EpubPackage package=EpubPackage.Read(path,cancellationToken);
        // Any failure below deletes this directory in the catch block and rethrows.
        string directory=Directory.CreateTempSubdirectory("callavia-epub-").FullName;
        try
        {
            List<(string,int)> chapters=[];int total=0;long totalBytes=0;HashSet<string> substitutedFonts=new(StringComparer.Ordinal);
            await using var browser=await BrowserEnginePlugin.CreateDocumentRendererAsync(package.Resources,false,cancellationToken).ConfigureAwait(false);
            foreach(var chapter in package.Chapters)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await browser.NavigateAsync(chapter.Path,cancellationToken).ConfigureAwait(false);
                string readiness=await browser.EvaluateAsync(ReadinessScript,cancellationToken).ConfigureAwait(false);
                using var doc=JsonDocument.Parse(readiness);
                // The set removes duplicate family names; a null name is stored as an empty
                // string.
                foreach(var item in doc.RootElement.GetProperty("fonts").EnumerateArray())substitutedFonts.Add(item.GetString()??"");
                // Default portrait page size in inches, used for reflowable chapters.
                double width=8.27,height=11.69;
                if(chapter.FixedLayout)
                {
                    // Fixed-layout sizes are CSS pixels, accepted only in (0, 4096] and converted
                    // at 96 per inch; a 1200 by 1600 viewport prints at 12.5 by about 16.67
                    // inches.
                    double[] size={doc.RootElement.GetProperty("width").GetDouble(),doc.RootElement.GetProperty("height").GetDouble()};
                    if(!double.IsFinite(size[0])||!double.IsFinite(size[1])||size[0]<=0||size[0]>4096||size[1]<=0||size[1]>4096)
                        throw new InvalidDataException("EPUB fixed-layout page has no valid viewport.");
                    width=size[0]/96;height=size[1]/96;
                }
                string pdf=Path.Combine(directory,$"chapter-{chapters.Count}.pdf");
                // Passes the remaining page budget plus one, so a chapter that goes over the
                // 10,000 page limit can still be counted and rejected below.
                await browser.PrintPdfAsync(pdf,width,height,10_000-total+1,cancellationToken).ConfigureAwait(false);
                totalBytes+=new FileInfo(pdf).Length;
                // The byte limit is cumulative over all chapter PDFs, not per chapter.
                if(totalBytes>2_147_483_648L)throw new InvalidDataException("EPUB rendered data exceeds the 2 GiB import limit.");
                using FileStream rendered=File.OpenRead(pdf);int pages=Conversion.GetPageCount(rendered);
                // Short-circuiting means total only grows when the chapter has at least one page,
                // so an empty chapter fails before it is counted.
                if(pages<1||(total+=pages)>10_000)throw new InvalidDataException("EPUB page count exceeds the import limit.");
                chapters.Add((pdf,pages));
            }
            return new EpubPageDocument(directory,chapters,total,[.. substitutedFonts]);
        }
        catch
        {
            BookImportLimits.DeleteDirectory(directory);
            throw;
        }
    }

    public BookPage ReadPage(int index,int dpi,CancellationToken cancellationToken)
    {
        // Index is zero-based; dpi must lie in 72–600.
        if(index<0||index>=PageCount||dpi<72||dpi>600)throw new ArgumentOutOfRangeException(nameof(index));
        cancellationToken.ThrowIfCancellationRequested();
        foreach(var (pdf,pages) in _chapters)
        {
            // Walks chapters to turn the book index into a chapter-local one: with chapters of 3
            // and 5 pages, index 4 skips the first and becomes page 1 of the second.
            if(index>=pages){index-=pages;continue;}
            using FileStream stream=File.OpenRead(pdf);
            using UglyToad.PdfPig.PdfDocument document=UglyToad.PdfPig.PdfDocument.Open(pdf);
            // PdfPig numbers pages from 1, unlike the zero-based index passed to
            // Conversion.ToImage below.
            UglyToad.PdfPig.Content.Page source=document.GetPage(index+1);
            // Page size in points scaled to pixels; a 612 by 792 point page at 300 dpi gives 2550
            // by 3300, about 8.4 million pixels, under the 67,108,864 pixel cap.
            double width=Math.Ceiling(source.Width*dpi/72),height=Math.Ceiling(source.Height*dpi/72);
            if(!double.IsFinite(width*height)||width<=0||height<=0||width*height>67_108_864)
                throw new InvalidDataException("EPUB rendered page exceeds the image size limit.");
            using var bitmap=Conversion.ToImage(stream,index,options:new RenderOptions(Dpi:dpi,BackgroundColor:SkiaSharp.SKColors.White));
            cancellationToken.ThrowIfCancellationRequested();
            using var apng=LosslessPngCompression.Encode(bitmap);
            return new(apng.ToArray(),".png");
        }
        // Reached only if the index is beyond the sum of chapter page counts.
        throw new ArgumentOutOfRangeException(nameof(index));
    }
    /// <summary>
    /// Removes every chapter PDF, so pages can no longer be read afterwards.
    /// </summary>
    public void Dispose()=>BookImportLimits.DeleteDirectory(_directory);

    internal async Task<List<Scene>> ImportEditableAsync(IPdfImportService pdfImport,string resourcesPath,PdfImportSettings settings,IProgress<(int,int)>? progress,CancellationToken cancellationToken)
    {
        // Range is one-based and inclusive; LastPage defaults to the final page.
        int first=settings.FirstPage,last=settings.LastPage??PageCount;
        if(first<1||last<first||last>PageCount)throw new ArgumentOutOfRangeException(nameof(settings));
        // completed stays false on any exception or cancellation, making the finally block remove
        // the partial output.
        string directory=Path.Combine(resourcesPath,"books",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);bool completed=false;
        try
        {
            List<Scene> scenes=new(last-first+1);
            progress?.Report((0,last-first+1));
            int chapterOffset=0;
            long resourceBytes=0;
            foreach(var chapter in _chapters)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Clips the book-wide range to this chapter; with chapters of 3 and 5 pages and
                // pages 2–6, the first yields local 2–3 and the second local 1–3, i.e. book pages
                // 4–6.
                int start=Math.Max(1,first-chapterOffset),end=Math.Min(chapter.Pages,last-chapterOffset);
                if(start<=end)
                {
                    int base_=scenes.Count;var relative=progress is null?null:new ChapterProgress(progress,base_,last-first+1);
                    // Folders are named after the chapter's starting offset, which is unique
                    // because every chapter has at least one page.
                    string chapterDirectory=Path.Combine(directory,chapterOffset.ToString(CultureInfo.InvariantCulture));
                    // Receives only the part of the 2 GiB resource budget that earlier chapters
                    // left unused.
                    var imported=await pdfImport.ImportPdfPagesAsSlidesAsync(chapter.Pdf,chapterDirectory,start,end,settings.Dpi,relative,2_147_483_648L-resourceBytes,cancellationToken).ConfigureAwait(false);
                    foreach(string file in Directory.EnumerateFiles(chapterDirectory,"*",SearchOption.AllDirectories))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Re-measures the written files so the running total reflects what is on
                        // disk; checked arithmetic throws on overflow.
                        resourceBytes=checked(resourceBytes+new FileInfo(file).Length);
                    }
                    if(resourceBytes>2_147_483_648L)throw new IOException("Document resources exceed the import size limit.");
                    foreach(var scene in imported)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        PdfSceneLayout.FitToCanvas(scene,settings.TargetCanvasSize,settings.StretchMode==Stretch.UniformToFill,settings.Position,settings.ContainerSizePercent);
                        foreach(var element in scene.Elements)
                        {element.ZIndex+=settings.ZIndex;element.Opacity*=(float)settings.Opacity;if(element.Properties is Domain.Elements.ImageProperties image)image.PageNumber=first+scenes.Count;}
                        scenes.Add(scene);
                    }
                }
                // Offset advances for every chapter, including those outside the range.
                chapterOffset+=chapter.Pages;
            }
            cancellationToken.ThrowIfCancellationRequested();completed=true;return scenes;
        }
        finally{if(!completed)BookImportLimits.DeleteDirectory(directory);}
    }
    /// <summary>
    /// Shifts a chapter's progress by the scenes already imported and replaces its total with the
    /// whole range's count.
    /// </summary>
    private sealed class ChapterProgress(IProgress<(int,int)> target,int offset,int total):IProgress<(int,int)>{public void Report((int,int) value)=>target.Report((offset+value.Item1,total));}
}
