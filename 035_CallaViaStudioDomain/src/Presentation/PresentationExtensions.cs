using CallaVia.Studio.Domain.Archives;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;
using CallaVia.Studio.Domain.Services;

namespace CallaVia.Studio.Domain.Presentation;

/// <summary>
/// Статические методы расширения для работы с архивами презентаций в domain слое
/// </summary>
public static class PresentationExtensions
{
    /// <summary>
    /// Выполняет атомарное сохранение презентации
    /// </summary>
    /// <param name="presentation">Презентация для сохранения</param>
    /// <param name="presentationId">ID презентации</param>
    /// <param name="autoSaveManager">Менеджер автосохранения (опционально)</param>
    /// <returns>Результат сохранения</returns>
    public static async Task<AutoSaveResult> AutoSaveAsync(this Domain.Presentation.Presentation presentation, string presentationId, IAutoSaveManager? autoSaveManager = null)
    {
        autoSaveManager ??= new AutoSaveManager(null, null);
        return await autoSaveManager.AutoSaveAsync(presentation, presentationId);
    }

    /// <summary>
    /// Загружает презентацию из архива
    /// </summary>
    /// <param name="archivePath">Путь к архиву</param>
    /// <param name="elementFactory">Фабрика для создания элементов</param>
    /// <param name="presentationId">Опциональный ID копии презентации (для временных файлов)</param>
    /// <returns>Загруженная презентация</returns>
    public static async Task<Domain.Presentation.Presentation> LoadFromArchiveAsync(
        string archivePath, 
        IElementFactory elementFactory,
        string? presentationId = null)
    {
        // The factory is passed as a serializer only if it also implements IElementSerializer;
        // otherwise null is passed. The temporary directory returned by the load is discarded here
        // and not deleted.
        var archiveService = new PresentationArchiveService(new PresentationSerializer(elementFactory as IElementSerializer));
        (var dto, _) = await archiveService.LoadAsync(archivePath, null);
        
        // Создаем deserializer для преобразования DTO в domain модель
        var deserializer = new PresentationDeserializer(elementFactory);
        // The presentationId parameter is not used in this method.
        return deserializer.CreatePresentation(dto);
    }

    /// <summary>
    /// Получает информацию о презентации из архива без полной загрузки
    /// </summary>
    /// <param name="archivePath">Путь к архиву</param>
    /// <returns>Информация о презентации или null</returns>
    public static async Task<PresentationInfo?> GetArchiveInfoAsync(string archivePath)
    {
        // Any failure, including a missing or corrupt archive, returns null instead of throwing.
        try
        {
            // The whole archive is extracted to read only the title and the slide count, then the
            // extraction is thrown away.
            var archiveService = new PresentationArchiveService(new PresentationSerializer(null));
            (var dto, var tempDir) = await archiveService.LoadAsync(archivePath, null);
            
            // Удаляем временную папку
            if (Directory.Exists(tempDir))
            {
                try
                {
                    Directory.Delete(tempDir, recursive: true);
                }
                catch
                {
                    // Игнорируем ошибки удаления временной папки
                }
            }
            
            return new PresentationInfo
            {
                Title = dto.Title ?? "Untitled",
                SlideCount = dto.Slides?.Count ?? 0
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Проверяет, является ли файл валидным архивом презентации
    /// </summary>
    /// <param name="archivePath">Путь к архиву</param>
    /// <returns>True, если архив валиден</returns>
    public static bool IsValidArchive(string archivePath)
    {
        try
        {
            if (!File.Exists(archivePath)) return false;
            
            using var archive = System.IO.Compression.ZipFile.OpenRead(archivePath);
            // The entry name must match exactly, including case, at the archive root.
            return archive.Entries.Any(e => e.FullName == "presentation.json");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Получает количество ресурсов в презентации
    /// </summary>
    /// <param name="presentation">Презентация</param>
    /// <returns>Количество ресурсов</returns>
    public static int GetResourceCount(this Domain.Presentation.Presentation presentation)
    {
        // Uses ToDto without a serializer, so element resources are not counted, only slide
        // backgrounds.
        var dto = presentation.ToDto();
        return dto.GetAllResourcePaths(presentation.ResourceBasePath).Count;
    }

    /// <summary>
    /// Получает список отсутствующих ресурсов
    /// </summary>
    /// <param name="presentation">Презентация</param>
    /// <returns>Список отсутствующих ресурсов</returns>
    public static List<string> GetMissingResources(this Domain.Presentation.Presentation presentation)
    {
        // Without a serializer only slide backgrounds are checked. Relative paths resolve against
        // ResourceBasePath, as they do when saving.
        var dto = presentation.ToDto();
        var missingResources = new List<string>();
        
        foreach (var resourceRef in dto.GetAllResourceReferences())
        {
            if (!resourceRef.IsEmpty)
            {
                // A path that occurs several times is reported once per occurrence.
                var fullPath = string.IsNullOrEmpty(presentation.ResourceBasePath)
                    ? resourceRef.Path
                    : Path.Combine(presentation.ResourceBasePath, resourceRef.Path);
                if (!File.Exists(fullPath))
                {
                    missingResources.Add(resourceRef.Path);
                }
            }
        }
        
        return missingResources;
    }

    /// <summary>
    /// Сохраняет презентацию в архив
    /// </summary>
    /// <param name="presentation">Презентация для сохранения</param>
    /// <param name="archivePath">Путь для сохранения архива</param>
    /// <param name="presentationId">ID презентации (если пустой, используется заголовок)</param>
    /// <param name="elementSerializer">Сериализатор для элементов слайда</param>
    /// <param name="resourceBasePath">Базовый путь для ресурсов (если не указан, используется ResourceBasePath презентации)</param>
    /// <returns>Успешность сохранения</returns>
    public static async Task<bool> SaveToArchiveAsync(
        this Domain.Presentation.Presentation presentation, 
        string archivePath,
        string? presentationId = null,
        IElementSerializer? elementSerializer = null,
        string? resourceBasePath = null)
    {
        try
        {
            var archiveService = new PresentationArchiveService(new PresentationSerializer(elementSerializer));
            var dto = presentation.ToDto(elementSerializer);
            // An explicit argument overrides the presentation's ResourceBasePath, even when it is
            // an empty string.
            var basePath = resourceBasePath ?? presentation.ResourceBasePath;
            
            await archiveService.SaveAsync(archivePath, dto, basePath);
            return true;
        }
        catch (Exception)
        {
            // Every exception is swallowed; the caller receives only false, with no detail. The
            // presentationId parameter is not used.
            return false;
        }
    }

    /// <summary>
    /// Проверяет, готова ли презентация к архивированию
    /// </summary>
    /// <param name="presentation">Презентация</param>
    /// <returns>True, если готова к архивированию</returns>
    public static bool IsReadyForArchiving(this Domain.Presentation.Presentation presentation)
    {
        // Inherits the limits of GetMissingResources: it checks only background resources.
        var missingResources = presentation.GetMissingResources();
        return missingResources.Count == 0;
    }
}
