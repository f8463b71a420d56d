/*
 * Registers the study materials service, PDF renderer, exporter and wizard launcher as singletons.
 * The service's factory resolves IStudyMaterialsClient from the container, so resolving the
 * service fails unless that client is registered.
 */
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Services.EditorApi;

namespace CallaVia.Studio.Services.StudyMaterials;

public static class StudyMaterialsServiceRegistration
{
    public static IServiceCollection AddStudyMaterials(this IServiceCollection services)
    {
        services.AddSingleton(sp => new StudyMaterialsService(sp.GetRequiredService<IStudyMaterialsClient>()));
        services.AddSingleton<StudyMaterialsPdfRenderer>();
        services.AddSingleton<StudyMaterialsExporter>();
        services.AddSingleton<StudyMaterialsWizardLauncher>();
        return services;
    }
}
