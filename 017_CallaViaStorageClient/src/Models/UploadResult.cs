namespace CallaVia.Storage.Client.Models;

/// <summary>
/// Результат операции загрузки файла
/// </summary>
public record UploadResult
{
    /// <summary>
    /// Успешна ли операция загрузки
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Информация о загруженном файле (если успешно)
    /// </summary>
    public FileDto? File { get; init; }

    /// <summary>
    /// Сообщение об ошибке (если неуспешно)
    /// </summary>
    public string? ErrorMessage { get; init; }
}
