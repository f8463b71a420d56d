using CallaVia.Studio.Ai.Documents;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace CallaVia.Studio.Services.Mini.Scenarios.Desktop;

internal static class MiniScenarioMaterialServiceRegistration
{
    /// <summary>
    /// Registers the desktop material path of the scenario editor: file preparation over the
    /// document text extractor, and the flow that commits prepared materials.
    /// </summary>
    internal static IServiceCollection AddMiniScenarioMaterials(this IServiceCollection services)
    {
        services.TryAddSingleton<DocumentTextExtractor>();
        services.AddSingleton<IMiniScenarioFilePreparation>(sp =>
            new DocumentMiniScenarioFilePreparation(sp.GetRequiredService<DocumentTextExtractor>()));
        services.AddSingleton(sp => new MiniScenarioMaterialFlow(sp.GetRequiredService<IMiniScenarioFilePreparation>()));
        return services;
    }
}
