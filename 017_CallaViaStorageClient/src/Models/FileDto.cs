namespace CallaVia.Storage.Client.Models;

/// <summary>
/// DTO для информации о файле
/// </summary>
public record FileDto
{
    /// <summary>
    /// Уникальный идентификатор файла
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Оригинальное имя файла
    /// </summary>
    public string OriginalFileName { get; init; } = null!;

    /// <summary>
    /// MIME-тип файла
    /// </summary>
    public string ContentType { get; init; } = null!;

    /// <summary>
    /// Размер файла в байтах
    /// </summary>
    public long SizeBytes { get; init; }

    /// <summary>
    /// Дата и время загрузки
    /// </summary>
    public DateTime UploadedAt { get; init; }

    /// <summary>
    /// Дата и время последнего обновления
    /// </summary>
    public DateTime UpdatedAt { get; init; }
}
