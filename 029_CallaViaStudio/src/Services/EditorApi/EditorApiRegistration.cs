/*
 * Registers the editor web API services as singletons in the DI container. It builds three
 * HttpClient instances up front and shares them: one API client whose handler adds and refreshes
 * bearer tokens, one for image and media downloads, and one for presentation downloads. Most
 * interfaces resolve to one shared EditorApiClient, EditorOrganizationProvider or
 * ScenarioAssistantHttpClient instance rather than to separate objects. AuthManager.Service is
 * read when this method runs, so it must be ready before AddEditorApi is called.
 */
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Auth;
using System.Threading;
using CallaVia.Studio.Services.AiImages;
using CallaVia.Studio.Services.AiSlideGeneration;
using CallaVia.Studio.Services.EditorApi.Scenarios;
using CallaVia.Studio.Services.MediaPicker;

namespace CallaVia.Studio.Services.EditorApi;

public static class EditorApiRegistration
{
    public static IServiceCollection AddEditorApi(
        this IServiceCollection services,
        CallaViaWebApiOptions? options = null)
    {
        // With no options passed, they come from the environment, and they are validated before
        // anything is registered, so a bad configuration fails at startup.
        options ??= CallaViaWebApiOptions.FromEnvironment();
        options.Validate();
        services.AddSingleton(options);

        // Redirects and cookies are turned off in the inner handler, so every request sends only
        // what the bearer handler attaches and none follows a redirect.
        var apiHandler = new BearerRefreshingHandler(
            AuthManager.Service,
            options.BaseAddress,
            new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            });
        // There is no client-wide timeout, so an API call ends only when it completes, fails or is
        // cancelled by its caller.
        var http = new HttpClient(apiHandler)
        {
            BaseAddress = options.BaseAddress,
            Timeout = Timeout.InfiniteTimeSpan,
        };

        // The concrete provider is registered once, and both interfaces below forward to it, so
        // organisation and profile data come from one shared instance.
        services.AddSingleton(_ => new EditorOrganizationProvider(
            http,
            AuthManager.Service,
            AuthManager.Account));
        services.AddSingleton<IEditorOrganizationProvider>(
            sp => sp.GetRequiredService<EditorOrganizationProvider>());
        services.AddSingleton<IEditorUserProfileProvider>(
            sp => sp.GetRequiredService<EditorOrganizationProvider>());
        services.AddSingleton(sp => new EditorApiClient(
            http,
            sp.GetRequiredService<IEditorOrganizationProvider>()));
        services.AddSingleton<ScenarioAssistantHttpClient>(_ => new ScenarioAssistantHttpClient(http, options));
        services.AddSingleton<IScenarioAssistantClient>(sp => sp.GetRequiredService<ScenarioAssistantHttpClient>());
        services.AddSingleton<IScenarioIdeasClient>(sp => sp.GetRequiredService<ScenarioAssistantHttpClient>());
        // Each of these forwards to the same EditorApiClient singleton, which therefore serves
        // text, study-material, image, reference, media and stock requests.
        services.AddSingleton<ITextImprovementClient>(sp => sp.GetRequiredService<EditorApiClient>());
        services.AddSingleton<IStudyMaterialsClient>(sp => sp.GetRequiredService<EditorApiClient>());
        services.AddSingleton<IImageGenerationClient>(sp => sp.GetRequiredService<EditorApiClient>());
        services.AddSingleton<IReferenceExtractionClient>(sp => sp.GetRequiredService<EditorApiClient>());
        services.AddSingleton<IMediaLibraryClient>(sp => sp.GetRequiredService<EditorApiClient>());
        services.AddSingleton<IStockSearchClient>(sp => sp.GetRequiredService<EditorApiClient>());
        services.AddSingleton<ICallaViaPresentationApiClient>(_ => new CallaViaPresentationApiClient(http));

        // Downloads use a separate client without the bearer handler or BaseAddress, so callers
        // must pass absolute URLs.
        var downloadHttp = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        })
        {
            Timeout = TimeSpan.FromMinutes(2),
        };
        // The size caps are 30 MB (31,457,280 bytes) for images and 50 MB (52,428,800 bytes) for
        // media.
        services.AddSingleton<IEditorImageDownloader>(_ => new EditorImageDownloader(downloadHttp, 30L * 1024 * 1024));
        services.AddSingleton<IEditorMediaDownloader>(_ => new EditorMediaDownloader(downloadHttp, 50L * 1024 * 1024));
        var presentationDownloadHttp = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        })
        {
            // Presentation downloads get their own client with no timeout, unlike the two-minute
            // limit on image and media downloads.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        services.AddSingleton<IPresentationDownloadClient>(
            _ => new PresentationDownloadClient(presentationDownloadHttp));
        services.AddSingleton<AiImagePickerLauncher>();
        services.AddSingleton<MediaPickerLauncher>();

        return services;
    }
}
