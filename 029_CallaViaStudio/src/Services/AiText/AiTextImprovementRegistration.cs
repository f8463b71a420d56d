using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Services.EditorApi;

namespace CallaVia.Studio.Services.AiText;

/// <summary>
/// Регистрация «Улучшить текст (ИИ)».
/// </summary>
public static class AiTextImprovementRegistration
{
    /// <summary>
    /// Регистрирует сервис улучшения текста и его лаунчер окна.
    /// Зависит от <see cref="ITextImprovementClient"/> и
    /// <see cref="ISceneOperationScopes"/>.
    /// </summary>
    public static IServiceCollection AddAiTextImprovement(this IServiceCollection services)
    {
        // Built by a factory so both dependencies must already be registered; a missing one fails
        // when the service is first resolved.
        services.AddSingleton<ITextImprovementService>(sp => new TextImprovementService(
            sp.GetRequiredService<ITextImprovementClient>(),
            sp.GetRequiredService<ISceneOperationScopes>()));
        services.AddSingleton<TextImprovementLauncher>();
        return services;
    }
}
