using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Engine.FFmpeg.Audio;
using CallaVia.Studio.Engine.FFmpeg.Output;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Services.Subtitles;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Регистрация дубляжа: одна-единственная точка добавления сервисов дубляжа в DI —
/// <c>IDubbingService</c> со всеми зависимостями пайплайна и транскрипт вашего дубляжа.
/// </summary>
public static class DubbingServiceRegistration {

    /// <summary>
    /// Транскрипт вашего дубляжа регистрируется ОДИН раз и ДВУМЯ интерфейсами над
    /// ней: как <see cref="IDubTranscriptProvider"/> — для пайплайна (кэш под dub_*-ключами) —
    /// и как <see cref="IVideoTranscriptService"/> — чтобы dub-Whisper-сегменты были источником
    /// SRT/VTT/TXT и WER.
    /// </summary>
    public static IServiceCollection AddDubbing(this IServiceCollection services) {
        services.AddSingleton<IDubAudioExtractor, DubAudioExtractor>();
        services.AddSingleton<IDubAudioTimeStretch, DubAudioTimeStretch>();
        services.AddSingleton<IDubbingMuxService, DubbingMuxService>();
        services.AddSingleton<ISubtitleMuxService, SubtitleMuxService>();
        // Registered once as a concrete singleton so both interface registrations below resolve to
        // the same instance and share one dub transcript cache.
        services.AddSingleton<DubTranscriptProvider>();
        // Factory forwarding instead of a second AddSingleton with the implementation type, which
        // would create a separate instance with its own cache.
        services.AddSingleton<IDubTranscriptProvider>(
            static sp => sp.GetRequiredService<DubTranscriptProvider>());
        // Same instance as IDubTranscriptProvider, so subtitle export and WER read the segments
        // the pipeline cached.
        services.AddSingleton<IVideoTranscriptService>(
            static sp => sp.GetRequiredService<DubTranscriptProvider>());
        services.AddSingleton<SubtitleArtifactMetadataStore>();
        services.AddSingleton<ISubtitleFileService, SubtitleFileService>();
        services.AddSingleton<IDubBatchTranslator, DubBatchTranslator>();
        services.AddSingleton<IDubSpeechSynthesizer, SupertonicDubSynthesizer>();
        services.AddSingleton<IDubRoundTripWer, DubRoundTripWer>();
        // The dubbing service depends on the singletons above; DI resolves them on first use, so
        // the order within this method does not matter.
        services.AddSingleton<IDubbingService, DubbingService>();
        // UI-лаунчер: AddDubbing уже регистрирует модуль дубляжа целиком —
        // лаунчер тянет те же сервисы, что и wizard-VM, и регистрируется тут же.
        services.AddSingleton<DubbingWizardLauncher>();
        return services;
    }
}
