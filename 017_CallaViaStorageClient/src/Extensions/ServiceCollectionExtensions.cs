using Microsoft.Extensions.DependencyInjection;

namespace CallaVia.Storage.Client.Extensions;

/// <summary>
/// Методы расширения для IServiceCollection
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Регистрирует StorageClient в контейнере зависимостей
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="baseAddress">Базовый адрес API</param>
    /// <param name="configureClient">Опциональная конфигурация HttpClient</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddCallaViaStorageClient(
        this IServiceCollection services,
        string baseAddress,
        Action<HttpClient>? configureClient = null)
    {
        // The typed client is registered with a factory-managed HttpClient, so StorageClient is
        // transient and must not be held as a singleton, or DNS and handler rotation is lost.
        services.AddHttpClient<IStorageClient, StorageClient>(client =>
        {
            // A relative base address must end with a slash, because request paths such as
            // "api/files" are resolved against it and the last segment is otherwise replaced.
            client.BaseAddress = new Uri(baseAddress);
            configureClient?.Invoke(client);
        });

        return services;
    }

    /// <summary>
    /// Регистрирует StorageClient с аутентификацией
    /// </summary>
    /// <param name="services">Коллекция сервисов</param>
    /// <param name="baseAddress">Базовый адрес API</param>
    /// <param name="getAccessToken">Функция получения access токена</param>
    /// <param name="configureClient">Опциональная конфигурация HttpClient</param>
    /// <returns>Коллекция сервисов для цепочки вызовов</returns>
    public static IServiceCollection AddCallaViaStorageClient(
        this IServiceCollection services,
        string baseAddress,
        Func<IServiceProvider, Task<string?>> getAccessToken,
        Action<HttpClient>? configureClient = null)
    {
        // This overload differs only by the handler that adds the bearer token; the two should be
        // kept in step.
        services.AddHttpClient<IStorageClient, StorageClient>(client =>
        {
            client.BaseAddress = new Uri(baseAddress);
            configureClient?.Invoke(client);
        })
        .AddHttpMessageHandler(sp => new AuthorizationHandler(getAccessToken, sp));

        return services;
    }
}

/// <summary>
/// Обработчик для добавления авторизации в HTTP запросы
/// </summary>
internal class AuthorizationHandler : DelegatingHandler
{
    private readonly Func<IServiceProvider, Task<string?>> _getAccessToken;
    private readonly IServiceProvider _serviceProvider;

    public AuthorizationHandler(
        Func<IServiceProvider, Task<string?>> getAccessToken,
        IServiceProvider serviceProvider)
    {
        _getAccessToken = getAccessToken ?? throw new ArgumentNullException(nameof(getAccessToken));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // The token is fetched anew for every request, so getAccessToken should be cheap or cache
        // its own result; it receives no cancellation token.
        var accessToken = await _getAccessToken(_serviceProvider);

        // A null or empty token sends the request without an Authorization header rather than
        // failing, and the server then decides, typically with 401.
        if (!string.IsNullOrEmpty(accessToken))
        {
            request.Headers.Authorization = 
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        }

        return await base.SendAsync(request, cancellationToken);
    }
}
