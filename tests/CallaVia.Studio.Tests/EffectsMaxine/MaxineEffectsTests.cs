/*
 * Tests the Maxine runtime probe, install-layout check, GPU-architecture mapping, installer
 * resume, camera denoise and background stages, and audio denoise selection, all on a machine
 * where the runtime cannot load. MaxineRuntime keeps its probe result process-wide: Reprobe
 * updates FailureReason and ModelDir, and the stages and providers read that state. Any test that
 * probes a custom root reprobes the default in a finally block, so the tests after it see the
 * no-runtime state again. The installer test replaces the network with a handler that records
 * requests and refuses the download.
 */
using System.Net;
using CallaVia.Studio.Audio.Denoise;
using CallaVia.Studio.Effects.Abstractions;
using CallaVia.Studio.Effects.Maxine;
using CallaVia.Studio.Effects.Maxine.Audio;
using CallaVia.Studio.Effects.Maxine.Runtime;
using CallaVia.Studio.Effects.Maxine.Stages;
using Xunit;

namespace CallaVia.Studio.Tests.EffectsMaxine;

/// <summary>
/// One class, so the process-wide runtime probe is never raced. No NVIDIA runtime exists here,
/// and no test lets the installer reach the network.
/// </summary>
public sealed class MaxineEffectsTests
{
    /// <summary>
    /// Denoise is on at strength 0.5, which ResolveStrength turns into 1.
    /// </summary>
    private static readonly CameraEffectConfig Denoise = default(CameraEffectConfig) with { DenoiseEnabled = true, DenoiseStrength = 0.5f };

    [Fact]
    public void RuntimeProbe_OffWindows_ProvidersReportFailed()
    {
        // Reprobing the default location fails, with a reason that mentions "not installed".
        Assert.False(MaxineRuntime.Reprobe());
        Assert.Contains("not installed", MaxineRuntime.FailureReason);

        // The camera provider returns the runtime's failure reason as its detail, while the
        // denoise provider's detail mentions Windows x64.
        Assert.Equal(CameraEffectStatus.Failed, new MaxineCameraEffectProvider().ProbeAvailability(out var detail));
        Assert.Equal(MaxineRuntime.FailureReason, detail);
        Assert.Equal(CameraEffectStatus.Failed, new MaxineCameraDenoiseEffectProvider().ProbeAvailability(out var denoiseDetail));
        Assert.Contains("Windows x64", denoiseDetail);
    }

    [Fact]
    public void RuntimeProbe_ChecksTheLayoutThenReachesTheLoader()
    {
        var root = Directory.CreateTempSubdirectory("maxine-sdk").FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(root, "NVVideoEffects.dll"), []);
            // With only NVVideoEffects.dll present, every missing item is listed, separated by
            // commas.
            Assert.False(MaxineRuntime.TryValidateInstallLayout(root, out var missing));
            Assert.Contains("NVCVImage.dll, models", missing);

            File.WriteAllBytes(Path.Combine(root, "NVCVImage.dll"), []);
            Directory.CreateDirectory(Path.Combine(root, "models"));
            // A complete layout passes the file check but still fails to load; ModelDir is already
            // set from the root, and the reason names DLL search path registration.
            Assert.False(MaxineRuntime.Reprobe(root));
            Assert.Equal(Path.Combine(root, "models"), MaxineRuntime.ModelDir);
            Assert.StartsWith("DLL search path registration failed", MaxineRuntime.FailureReason);
        }
        finally
        {
            // Reprobing the default location restores the shared state for later tests, even after
            // a failed assertion.
            MaxineRuntime.Reprobe();
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void GpuArch_FromComputeCapability_PicksTheInstallerBuild()
    {
        // Compute capability 7.5, 8.6, 8.9 and 12.0 map to Turing, Ampere, Ada and Blackwell,
        // while 9.0 and 6.1 have no build, and None has no installer URL.
        Assert.Equal(MaxineGpuArch.Turing, MaxineInstaller.ArchForComputeCapability(7, 5));
        Assert.Equal(MaxineGpuArch.Ampere, MaxineInstaller.ArchForComputeCapability(8, 6));
        Assert.Equal(MaxineGpuArch.Ada, MaxineInstaller.ArchForComputeCapability(8, 9));
        Assert.Equal(MaxineGpuArch.None, MaxineInstaller.ArchForComputeCapability(9, 0));
        Assert.Equal(MaxineGpuArch.Blackwell, MaxineInstaller.ArchForComputeCapability(12, 0));
        Assert.Equal(MaxineGpuArch.None, MaxineInstaller.ArchForComputeCapability(6, 1));

        Assert.EndsWith("_ada.exe", MaxineInstaller.InstallerUrl(MaxineGpuArch.Ada)!.AbsolutePath);
        Assert.Null(MaxineInstaller.InstallerUrl(MaxineGpuArch.None));
    }

    [Fact]
    public async Task Installer_ResumesIntoTheDownload_WhichTheHandlerRefuses()
    {
        var downloads = Directory.CreateTempSubdirectory("maxine-deps").FullName;
        try
        {
            // A 100-byte file under the Ampere installer's name counts as a partial download to
            // resume.
            var partial = Path.Combine(downloads, "nvidia_video_effects_sdk_installer_v0.7.6_ampere.exe");
            File.WriteAllBytes(partial, new byte[100]);
            // HEAD reports 1000 bytes, and every GET is answered 403.
            var handler = new RefusingHandler(1000);
            var progress = new Recorder();

            // The refused GET comes back out of InstallAsync as HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => MaxineInstaller.InstallAsync(
                () => MaxineGpuArch.Ampere, new HttpClient(handler), downloads, progress, TestContext.Current.CancellationToken));

            // A HEAD for the size comes first, then a GET, both for the Ampere build, and the
            // GET's Range starts at 100, the length already on disk.
            Assert.Equal(["HEAD", "GET"], handler.Requests.Select(r => r.Method.Method));
            Assert.All(handler.Requests, r => Assert.EndsWith("_ampere.exe", r.RequestUri!.AbsolutePath));
            Assert.Equal(100, handler.Requests[1].Headers.Range!.Ranges.Single().From);
            // Refused before a byte arrived: no phase was reported and the partial file is kept.
            Assert.Empty(progress.Reports);
            Assert.Equal(100, new FileInfo(partial).Length);
        }
        finally
        {
            Directory.Delete(downloads, true);
        }
    }

    [Fact]
    public async Task DenoiseStage_FromProvider_ReportsMissingModelsAndHoldsNothing()
    {
        // The provider's stage fails with ModelNotFound after reporting Loading, and its cleanup
        // snapshot shows nothing allocated.
        var stage = (MaxineCameraDenoiseStage)new MaxineCameraDenoiseEffectProvider().CreateStage();
        var statuses = new List<CameraEffectStatus>();
        stage.StatusChanged += (status, _) => statuses.Add(status);

        await stage.InitializeAsync(1280, 720, Denoise, TestContext.Current.CancellationToken);

        Assert.Equal(CameraEffectStatus.ModelNotFound, stage.Status);
        Assert.Equal([CameraEffectStatus.Loading, CameraEffectStatus.ModelNotFound], statuses);
        Assert.Equal(default(MaxineCameraDenoiseStage.CleanupResourceSnapshot), stage.GetCleanupResourceSnapshot());
    }

    [Fact]
    public async Task DenoiseStage_WithModels_ReleasesTheHalfBuiltSessionWhenTheLibraryIsMissing()
    {
        var models = Directory.CreateTempSubdirectory("maxine-models").FullName;
        try
        {
            // An existing but empty models folder gets the stage past the model check, so it fails
            // loading the library and names NVVideoEffects in its detail.
            var stage = new MaxineCameraDenoiseStage(models);
            var cleanup = new List<string>();
            // The hook records each cleanup step, so the test sees the half-built session released
            // in the order DescriptorPin, then CpuOutput.
            stage.BeforeCleanupCall = cleanup.Add;

            await stage.InitializeAsync(1280, 720, Denoise, TestContext.Current.CancellationToken);

            Assert.Equal(CameraEffectStatus.ModelNotFound, stage.Status);
            Assert.Contains("NVVideoEffects", stage.StatusDetail);
            Assert.Equal(["DescriptorPin", "CpuOutput"], cleanup);
            Assert.Equal(default(MaxineCameraDenoiseStage.CleanupResourceSnapshot), stage.GetCleanupResourceSnapshot());
        }
        finally
        {
            Directory.Delete(models, true);
        }
    }

    [Fact]
    public async Task DenoiseStage_RefusesOversizeFramesAndOutOfRangeStrength()
    {
        var stage = new MaxineCameraDenoiseStage("/nonexistent-models");
        // A 2560×1440 frame is refused with UnsupportedGeometry.
        await stage.InitializeAsync(2560, 1440, Denoise, TestContext.Current.CancellationToken);
        Assert.Equal(CameraEffectStatus.UnsupportedGeometry, stage.Status);

        // A strength of 1.5 throws; AsTask turns the ValueTask into the Task that ThrowsAsync
        // awaits.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => stage.InitializeAsync(
            1280, 720, Denoise with { DenoiseStrength = 1.5f }, TestContext.Current.CancellationToken).AsTask());
        // The threshold sits at 0.5: 0.49 gives 0 and 0.5 gives 1.
        Assert.Equal(0, MaxineCameraDenoiseStage.ResolveStrength(0.49f));
        Assert.Equal(1, MaxineCameraDenoiseStage.ResolveStrength(0.5f));
    }

    [Fact]
    public async Task BackgroundStage_FailsWithoutModelsSizeOrLibrary()
    {
        var config = default(CameraEffectConfig) with { BackgroundRemovalEnabled = true };
        var ct = TestContext.Current.CancellationToken;
        Assert.False(MaxineRuntime.Reprobe());

        // The provider's stage has no models folder set, so it fails with that exact detail.
        var fromProvider = (MaxineBackgroundRemovalStage)new MaxineCameraEffectProvider().CreateStage();
        await fromProvider.InitializeAsync(1280, 720, config, ct);
        Assert.Equal(CameraEffectStatus.Failed, fromProvider.Status);
        Assert.Equal("Models directory not configured", fromProvider.StatusDetail);

        var stage = new MaxineBackgroundRemovalStage("/nonexistent-models");
        // At 320×240 the stage is refused with a detail that names 512×288.
        await stage.InitializeAsync(320, 240, config, ct);
        Assert.Contains("512×288", stage.StatusDetail);

        // Reusing the same stage at 1280×720 gets past the size check, fails loading the library,
        // and then reports its GPU path as Disabled.
        await stage.InitializeAsync(1280, 720, config, ct);
        Assert.Equal(CameraEffectStatus.Failed, stage.Status);
        Assert.StartsWith(nameof(DllNotFoundException), stage.StatusDetail);
        Assert.Equal(GpuD3D11CameraEffectStatus.Disabled,
            stage.ProcessGpuD3D11(new GpuD3D11CameraEffectRequest(1, 2, 1280, 720, 1, 1)).Status);
    }

    [Fact]
    public void AudioDenoise_ThroughSelection_ExplicitFailsAndAutoFallsBack()
    {
        // The backend factory as the app's composition root writes it.
        static IAudioDenoiseBackend CreateMaxine(DenoiseBackendKind requested) => new MaxineAudioDenoiseBackend(requested switch
        {
            DenoiseBackendKind.MaxineDenoise => MaxineAudioEffect.Denoise,
            DenoiseBackendKind.MaxineDereverb => MaxineAudioEffect.Dereverb,
            _ => MaxineAudioEffect.Deafx,
        });
        var fallbacks = new List<string>();

        // Asking for MaxineDenoise by name throws without calling the fallback, while Auto returns
        // the pass-through backend and records exactly one message.
        Assert.Throws<PlatformNotSupportedException>(() => AudioDenoiseBackendSelection.Create(
            DenoiseBackendKind.MaxineDenoise, CreateMaxine, () => new PassThroughDenoiseBackend(), fallbacks.Add));
        Assert.Empty(fallbacks);

        var auto = AudioDenoiseBackendSelection.Create(
            DenoiseBackendKind.Auto, CreateMaxine, () => new PassThroughDenoiseBackend(), fallbacks.Add);
        Assert.IsType<PassThroughDenoiseBackend>(auto);
        Assert.Contains("NVIDIA Audio Effects requires Windows", Assert.Single(fallbacks));
    }

    /// <summary>
    /// Records every request; HEAD gets 200 with an empty body whose Content-Length is the
    /// advertised size, and every other method gets 403.
    /// </summary>
    private sealed class RefusingHandler(long advertisedLength) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            if (request.Method == HttpMethod.Head)
            {
                var content = new ByteArrayContent([]);
                content.Headers.ContentLength = advertisedLength;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden));
        }
    }

    /// <summary>
    /// Report is called directly on this object, so each report is stored at once with no
    /// synchronization context involved.
    /// </summary>
    private sealed class Recorder : IProgress<MaxineInstallProgress>
    {
        public List<MaxineInstallProgress> Reports { get; } = [];
        public void Report(MaxineInstallProgress value) => Reports.Add(value);
    }
}
