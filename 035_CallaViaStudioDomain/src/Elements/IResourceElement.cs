using System.IO;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// Элемент слайда, который содержит ссылку на ресурс
/// </summary>
public interface IResourceElement
{
    /// <summary>
    /// Ссылка на ресурсный файл
    /// </summary>
    ResourceReference Resource { get; set; }

    /// <summary>
    /// Базовый путь для разрешения относительных путей к ресурсам
    /// Устанавливается при загрузке из файла
    /// </summary>
    string ResourceBasePath { get; set; }

    /// <summary>
    /// Получает абсолютный путь к ресурсу с учетом базового пути
    /// </summary>
    /// <returns>Абсолютный путь к ресурсному файлу</returns>
    string GetAbsoluteResourcePath()
    {
        // With an empty reference or an empty base path, the stored path is returned unchanged and
        // may be relative.
        if (Resource.IsEmpty || string.IsNullOrEmpty(ResourceBasePath))
            return Resource.Path;

        // Если путь уже абсолютный, возвращаем как есть
        if (Path.IsPathRooted(Resource.Path))
            return Resource.Path;

        // Объединяем базовый путь с относительным
        return Path.Combine(ResourceBasePath, Resource.Path);
    }
}
