/*
 * Wraps a storage HTTP API behind IStorageClient. Each public method sends one request through the
 * injected HttpClient to a relative path and turns the response into a model or a plain fallback
 * value. The request methods catch their exceptions and return a value instead: uploads return an
 * UploadResult whose message comes from GetHttpErrorMessage plus any response body, and the other
 * calls return null, false or an empty list. One set of case-insensitive JSON options serves every
 * read that passes options. GetStorageInfoAsync maps the server's own shape,
 * StorageInfoApiResponse, into StorageInfoDto.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CallaVia.Storage.Client.Models;

namespace CallaVia.Storage.Client;

/// <summary>
/// Клиент для работы с CallaVia Storage API
/// </summary>
public class StorageClient : IStorageClient
{
    /// <summary>
    /// Relative paths such as "api/storage/upload" only resolve when BaseAddress is set, which both
    /// AddCallaViaStorageClient overloads do.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Case-insensitive matching lets camelCase server JSON, for example "usedBytes", bind to
    /// PascalCase properties such as UsedBytes.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Инициализирует новый экземпляр StorageClient
    /// </summary>
    /// <param name="httpClient">HttpClient для HTTP запросов</param>
    public StorageClient(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// Загружает файл в хранилище
    /// </summary>
    /// <param name="fileName">Имя файла</param>
    /// <param name="contentType">MIME-тип файла</param>
    /// <param name="fileStream">Поток данных файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат загрузки</returns>
    public async Task<UploadResult> UploadFileAsync(
        string fileName,
        string contentType,
        Stream fileStream,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Disposing the multipart container at method end also disposes the parts added to it.
            using var content = new MultipartFormDataContent();
            
            var fileContent = new StreamContent(fileStream);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            // The server receives the part under the form field "file" with fileName as its file
            // name. A malformed contentType makes MediaTypeHeaderValue throw, and the general
            // catch turns that into an "Ошибка загрузки" result.
            content.Add(fileContent, "file", fileName);

            var response = await _httpClient.PostAsync("api/storage/upload", content, cancellationToken);
            
            if (response.IsSuccessStatusCode)
            {
                // Success is true even if the body is JSON null, in which case File is null.
                var fileDto = await response.Content.ReadFromJsonAsync<FileDto>(_jsonOptions, cancellationToken);
                return new UploadResult 
                { 
                    Success = true, 
                    File = fileDto 
                };
            }
            else
            {
                // Example: a 413 with body "quota exceeded" yields "Файл слишком большой
                // (413).\nДетали: quota exceeded". An empty or whitespace-only body leaves the
                // base message unchanged.
                var errorMessage = GetHttpErrorMessage(response.StatusCode);
                var details = await response.Content.ReadAsStringAsync(cancellationToken);
                
                if (!string.IsNullOrWhiteSpace(details))
                {
                    errorMessage += $"\nДетали: {details}";
                }
                
                return new UploadResult 
                { 
                    Success = false, 
                    ErrorMessage = errorMessage 
                };
            }
        }
        catch (HttpRequestException httpEx)
        {
            // PostAsync does not throw on error status codes, so this branch covers transport
            // failures such as a refused connection. That is why it adds a connectivity hint.
            return new UploadResult
            {
                Success = false,
                ErrorMessage = $"Ошибка сети: {httpEx.Message}\nПроверьте подключение к интернету и доступность сервера."
            };
        }
        catch (Exception ex)
        {
            // Everything else, including cancellation through cancellationToken and JSON parse
            // errors, also becomes a failed result rather than an exception.
            return new UploadResult
            {
                Success = false,
                ErrorMessage = $"Ошибка загрузки: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Скачивает файл по идентификатору для стриминга (без делегирования файловой системе)
    /// </summary>
    /// <param name="fileId">Идентификатор файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Поток с данными файла или null если файл не найден</returns>
    public async Task<Stream?> DownloadFileAsync(
        Guid fileId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A non-success status (404 included) and any exception both give null, so callers
            // cannot tell a missing file from a network failure.
            var response = await _httpClient.GetAsync($"api/storage/download/{fileId}", cancellationToken);
            
            if (response.IsSuccessStatusCode)
            {
                // The returned stream reads from the response content, and the caller reads and
                // disposes it.
                return await response.Content.ReadAsStreamAsync(cancellationToken);
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Получает список всех файлов
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Список файлов</returns>
    public async Task<List<FileDto>> GetFilesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _httpClient.GetAsync("api/files", cancellationToken);
            
            if (response.IsSuccessStatusCode)
            {
                // A JSON null body becomes an empty list. Error statuses and exceptions also
                // return an empty list, so an empty result does not prove the user has no files.
                return await response.Content.ReadFromJsonAsync<List<FileDto>>(_jsonOptions, cancellationToken) 
                    ?? new List<FileDto>();
            }
            return new List<FileDto>();
        }
        catch
        {
            return new List<FileDto>();
        }
    }

    /// <summary>
    /// Получает информацию о файле по идентификатору
    /// </summary>
    /// <param name="fileId">Идентификатор файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Информация о файле или null если файл не найден</returns>
    public async Task<FileDto?> GetFileAsync(
        Guid fileId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _httpClient.GetAsync($"api/files/{fileId}", cancellationToken);
            
            if (response.IsSuccessStatusCode)
            {
                // Returns null for a non-success status, for any exception and for a JSON null
                // body alike.
                return await response.Content.ReadFromJsonAsync<FileDto>(_jsonOptions, cancellationToken);
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Переименовывает файл
    /// </summary>
    /// <param name="fileId">Идентификатор файла</param>
    /// <param name="newFileName">Новое имя файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>true если файл успешно переименован</returns>
    public async Task<bool> RenameFileAsync(
        Guid fileId,
        string newFileName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // PutAsJsonAsync is called without _jsonOptions, so this body is serialized with the
            // library's default web options.
            var request = new RenameFileRequest { NewFileName = newFileName };
            var response = await _httpClient.PutAsJsonAsync(
                $"api/files/{fileId}/rename", 
                request, 
                cancellationToken);
            
            // True only for a 2xx status. Any other status and any exception give false.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Удаляет файл
    /// </summary>
    /// <param name="fileId">Идентификатор файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>true если файл успешно удален</returns>
    public async Task<bool> DeleteFileAsync(
        Guid fileId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Deletion targets the api/storage path, while lookup and rename use api/files.
            var response = await _httpClient.DeleteAsync($"api/storage/{fileId}", cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Получает информацию о хранилище пользователя
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Информация о хранилище или null при ошибке</returns>
    public async Task<StorageInfoDto?> GetStorageInfoAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _httpClient.GetAsync("api/storage/info", cancellationToken);
            
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                // The body is read as a string and then deserialized into the private server
                // shape, not directly into StorageInfoDto.
                var apiResponse = JsonSerializer.Deserialize<StorageInfoApiResponse>(content, _jsonOptions);
                
                if (apiResponse == null) return null;
                
                // UsedBytes maps to TotalStorageUsed and TotalBytes to MaxStorageBytes. The
                // server's UsedPercentage is dropped because StorageInfoDto computes its own: used
                // 250 of 1000 gives 25.0.
                return new StorageInfoDto
                {
                    TotalStorageUsed = apiResponse.UsedBytes,
                    MaxStorageBytes = apiResponse.TotalBytes,
                    FileCount = apiResponse.FileCount
                };
            }
            else
            {
                // A failed status is only written to debug output, and the caller just receives
                // null.
                var errorMessage = GetHttpErrorMessage(response.StatusCode);
                System.Diagnostics.Debug.WriteLine($"Ошибка GetStorageInfoAsync: {errorMessage}");
            }
            return null;
        }
        catch (HttpRequestException httpEx)
        {
            System.Diagnostics.Debug.WriteLine($"Ошибка сети GetStorageInfoAsync: {httpEx.Message}");
            return null;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Ошибка GetStorageInfoAsync: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Возвращает текстовое описание ошибки по коду HTTP статуса
    /// </summary>
    /// <param name="statusCode">Код статуса</param>
    /// <returns>Описание ошибки</returns>
    private static string GetHttpErrorMessage(System.Net.HttpStatusCode statusCode)
    {
        // Nine statuses get specific texts. Any other code falls through to the generic text with
        // its number, so 409 yields "Ошибка сервера (409)". The texts are shared by upload and
        // storage-info calls, so the 400 hint about file format appears for both.
        return statusCode switch
        {
            System.Net.HttpStatusCode.BadRequest => "Неверный запрос (400). Проверьте формат файла.",
            System.Net.HttpStatusCode.Unauthorized => "Ошибка авторизации (401). Войдите в систему заново.",
            System.Net.HttpStatusCode.Forbidden => "Доступ запрещён (403). Недостаточно прав.",
            System.Net.HttpStatusCode.NotFound => "Ресурс не найден (404). Проверьте адрес сервера.",
            System.Net.HttpStatusCode.RequestEntityTooLarge => "Файл слишком большой (413).",
            System.Net.HttpStatusCode.InternalServerError => "Ошибка сервера (500). Попробуйте позже.",
            System.Net.HttpStatusCode.BadGateway => "Сервер недоступен (502). Проверьте подключение или попробуйте позже.",
            System.Net.HttpStatusCode.ServiceUnavailable => "Сервис временно недоступен (503). Попробуйте позже.",
            System.Net.HttpStatusCode.GatewayTimeout => "Превышено время ожидания (504). Попробуйте позже.",
            _ => $"Ошибка сервера ({(int)statusCode})"
        };
    }

    /// <summary>
    /// Mirrors the storage-info JSON the server returns. Its setters let the deserializer fill it,
    /// and absent fields stay 0.
    /// </summary>
    private class StorageInfoApiResponse
    {
        public long UsedBytes { get; set; }
        public long TotalBytes { get; set; }
        public double UsedPercentage { get; set; }
        public int FileCount { get; set; }
    }
}
