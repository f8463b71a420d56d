namespace CallaVia.Storage.Client.Models;

/// <summary>
/// Запрос на переименование файла
/// </summary>
public record RenameFileRequest
{
    /// <summary>
    /// Новое имя файла
    /// </summary>
    public string NewFileName { get; init; } = null!;
}
