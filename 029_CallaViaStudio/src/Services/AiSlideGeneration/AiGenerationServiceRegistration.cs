using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Ai.Documents;

namespace CallaVia.Studio.Services.AiSlideGeneration;

/// <summary>Dependency registration for AI document extraction and CallaVia Web API generation.</summary>
public static class AiGenerationServiceRegistration
{
    /// <summary>Registers the AI generation services as singletons.</summary>
    public static IServiceCollection AddAiSlideGeneration(this IServiceCollection services)
    {
        // Only the extractor and generation service are registered here; the API client, download
        // client, organization provider and options must be registered elsewhere or resolving the
        // service fails.
        services.AddSingleton<DocumentTextExtractor>();
        services.AddSingleton<AiDeckGenerationService>();
        return services;
    }
}
