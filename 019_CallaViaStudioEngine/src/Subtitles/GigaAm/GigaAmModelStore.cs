namespace CallaVia.Studio.Engine.Subtitles.GigaAm;

/// <summary>
/// Where GigaAM variants live: one folder per variant holding config.json and the ONNX files it
/// names. The registry lists no download mirror for GigaAM, so a missing variant must be placed
/// there by hand.
/// </summary>
public sealed class GigaAmModelStore
{
    private readonly string _baseDir;

    public GigaAmModelStore(string? baseDir = null)
    {
        _baseDir = baseDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CallaVia", "Shared", "Models", "gigaam");
    }

    public string BaseDirectory => _baseDir;

    public static string GetVariantName(GigaAmModelType model) => model switch
    {
        GigaAmModelType.V3EndToEndCtc => "v3_e2e_ctc",
        _ => throw new ArgumentOutOfRangeException(nameof(model), model, null)
    };

    public string GetVariantDirectory(GigaAmModelType model) => Path.Combine(_baseDir, GetVariantName(model));

    /// <summary>A variant counts as present when its config.json and both ONNX files exist.</summary>
    public bool IsDownloaded(GigaAmModelType model)
    {
        var dir = GetVariantDirectory(model);
        var configPath = Path.Combine(dir, "config.json");
        if (!File.Exists(configPath)) return false;
        try
        {
            var config = System.Text.Json.JsonSerializer.Deserialize<GigaAmConfig>(File.ReadAllText(configPath));
            return config is not null
                && File.Exists(Path.Combine(dir, config.PreprocessorOnnx))
                && File.Exists(Path.Combine(dir, config.EncoderOnnx));
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    public Task<string> EnsureDownloadedAsync(
        GigaAmModelType model,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var dir = GetVariantDirectory(model);
        if (!IsDownloaded(model))
            throw new InvalidOperationException($"Нет mirror URL'ов для GigaAM {GetVariantName(model)}; модель ожидается в {dir}");
        progress?.Report(1f);
        return Task.FromResult(dir);
    }
}
