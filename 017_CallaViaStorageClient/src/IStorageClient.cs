using CallaVia.Storage.Client.Models;

namespace CallaVia.Storage.Client;

/// <summary>
/// Интерфейс для работы с CallaVia Storage API
/// </summary>
public interface IStorageClient
{
    /// <summary>
    /// Загружает файл в хранилище
    /// </summary>
    /// <param name="fileName">Имя файла</param>
    /// <param name="contentType">MIME-тип файла</param>
    /// <param name="fileStream">Поток данных файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат загрузки</returns>
    Task<UploadResult> UploadFileAsync(
        string fileName,
        string contentType,
        Stream fileStream,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Скачивает файл по идентификатору для стриминга (без делегирования файловой системе)
    /// </summary>
    /// <param name="fileId">Идентификатор файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Поток с данными файла или null если файл не найден</returns>
    Task<Stream?> DownloadFileAsync(
        Guid fileId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Получает список всех файлов
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Список файлов</returns>
    Task<List<FileDto>> GetFilesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Получает информацию о файле по идентификатору
    /// </summary>
    /// <param name="fileId">Идентификатор файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Информация о файле или null если файл не найден</returns>
    Task<FileDto?> GetFileAsync(
        Guid fileId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Переименовывает файл
    /// </summary>
    /// <param name="fileId">Идентификатор файла</param>
    /// <param name="newFileName">Новое имя файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>true если файл успешно переименован</returns>
    Task<bool> RenameFileAsync(
        Guid fileId,
        string newFileName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Удаляет файл
    /// </summary>
    /// <param name="fileId">Идентификатор файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>true если файл успешно удален</returns>
    Task<bool> DeleteFileAsync(
        Guid fileId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Получает информацию о хранилище пользователя
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Информация о хранилище или null при ошибке</returns>
    Task<StorageInfoDto?> GetStorageInfoAsync(CancellationToken cancellationToken = default);
}
