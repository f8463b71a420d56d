namespace CallaVia.Storage.Client.Models;

/// <summary>
/// DTO для информации о хранилище пользователя
/// </summary>
public record StorageInfoDto
{
    /// <summary>
    /// Общий объём используемого хранилища
    /// </summary>
    public long TotalStorageUsed { get; init; }

    /// <summary>
    /// Максимальный объём хранилища
    /// </summary>
    public long MaxStorageBytes { get; init; }

    /// <summary>
    /// Количество файлов пользователя
    /// </summary>
    public int FileCount { get; init; }

    /// <summary>
    /// Доступный объём для загрузки
    /// </summary>
    public long AvailableBytes => MaxStorageBytes - TotalStorageUsed;

    /// <summary>
    /// Процент использования хранилища
    /// </summary>
    public double UsagePercentage => MaxStorageBytes > 0 
        ? (double)TotalStorageUsed / MaxStorageBytes * 100 
        : 0;
}
