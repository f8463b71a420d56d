using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Extensions
{
    /// <summary>
    /// Методы расширения для интеграции PDF импорта с классом Project
    /// </summary>
    public static class PdfImportExtensions
    {
        /// <summary>
        /// Добавляет слайды из PDF в проект
        /// </summary>
        /// <param name="project">Проект для добавления слайдов</param>
        /// <param name="pdfFilePath">Путь к PDF файлу</param>
        /// <param name="tempResourcesPath">Временная папка для сохранения изображений</param>
        /// <param name="pdfImportService">Сервис импорта PDF (опционально)</param>
        /// <param name="dpi">Качество рендеринга</param>
        /// <returns>Количество добавленных слайдов</returns>
        public static async Task<int> AddSlidesFromPdfAsync(
            this Project project,
            string pdfFilePath,
            string tempResourcesPath,
            IPdfImportService? pdfImportService = null,
            int dpi = 200)
        {
            // Without a service argument a fresh PdfImportService is built on each call, so
            // callers that import often should pass a shared instance.
            pdfImportService ??= new PdfImportService();

            var slides = await pdfImportService.ImportPdfAsSlidesAsync(
                pdfFilePath,
                tempResourcesPath,
                dpi);

            // Slides are appended in the order the import service returns them, so the project
            // order follows that order.
            foreach (var slide in slides)
            {
                project.AddSlide(slide);
            }

            // The return value is the number of slides the service produced, which is not a count
            // the project confirms it accepted.
            return slides.Count;
        }

        /// <summary>
        /// Создает новый проект из PDF файла
        /// </summary>
        /// <param name="pdfFilePath">Путь к PDF файлу</param>
        /// <param name="tempResourcesPath">Временная папка для сохранения изображений</param>
        /// <param name="presentationTitle">Название презентации</param>
        /// <param name="pdfImportService">Сервис импорта PDF (опционально)</param>
        /// <param name="dpi">Качество рендеринга</param>
        /// <returns>Новый проект с импортированными слайдами</returns>
        public static async Task<Project> CreateFromPdfAsync(
            string pdfFilePath,
            string tempResourcesPath,
            string? presentationTitle = null,
            IPdfImportService? pdfImportService = null,
            int dpi = 200)
        {
            pdfImportService ??= new PdfImportService();

            // Without an explicit title the project is named after the file, so "report.pdf" gives
            // the title "report".
            var presentationName = presentationTitle ?? Path.GetFileNameWithoutExtension(pdfFilePath);
            var project = new Project
            {
                Title = presentationName
            };

            var slides = await pdfImportService.ImportPdfAsSlidesAsync(
                pdfFilePath,
                tempResourcesPath,
                dpi);

            foreach (var slide in slides)
            {
                project.AddSlide(slide);
            }

            return project;
        }

        /// <summary>
        /// Проверяет, содержит ли проект слайды из PDF
        /// </summary>
        /// <param name="project">Проект для проверки</param>
        /// <returns>True, если проект содержит слайды из PDF</returns>
        public static bool ContainsPdfSlides(this Project project)
        {
            // A PDF slide is recognised only by a title beginning with "Страница ", so renaming a
            // slide drops it from this check and a hand-made slide with that prefix is counted.
            return project.Scenes.Any(scene => 
                scene.Metadata.Title.StartsWith("Страница ", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Возвращает информацию о слайдах из PDF в проекте
        /// </summary>
        /// <param name="project">Проект для анализа</param>
        /// <returns>Информация о слайдах из PDF</returns>
        public static PdfSlidesInfo GetPdfSlidesInfo(this Project project)
        {
            // This uses the same title-prefix rule as ContainsPdfSlides, and the two must change
            // together.
            var pdfSlides = project.Scenes.Where(scene => 
                scene.Metadata.Title.StartsWith("Страница ", StringComparison.OrdinalIgnoreCase)).ToList();

            return new PdfSlidesInfo
            {
                TotalPdfSlides = pdfSlides.Count,
                TotalSlides = project.Scenes.Count,
                PdfSlidePercentage = project.Scenes.Count > 0 
                    ? (double)pdfSlides.Count / project.Scenes.Count * 100 
                    : 0,
                HasBackgroundImages = pdfSlides.Any(scene => 
                    scene.Metadata.BackgroundResource != null)
            };
        }
    }

    /// <summary>
    /// Информация о слайдах, импортированных из PDF
    /// </summary>
    public record PdfSlidesInfo
    {
        /// <summary>
        /// Количество слайдов из PDF
        /// </summary>
        public int TotalPdfSlides { get; init; }

        /// <summary>
        /// Общее количество слайдов в проекте
        /// </summary>
        public int TotalSlides { get; init; }

        /// <summary>
        /// Процент слайдов из PDF
        /// </summary>
        public double PdfSlidePercentage { get; init; }

        /// <summary>
        /// Есть ли слайды с фоновыми изображениями
        /// </summary>
        public bool HasBackgroundImages { get; init; }

        /// <summary>
        /// Возвращает описательную строку
        /// </summary>
        public string GetSummary()
        {
            // The percentage prints with one decimal place, so 2 of 3 shows as 66.7%.
            return $"{TotalPdfSlides} из {TotalSlides} слайдов ({PdfSlidePercentage:F1}%) импортированы из PDF";
        }
    }
}
