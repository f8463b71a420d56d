/*
 * Turns JPRES 3D objects read from a zip package into Model3D imported elements, along two routes.
 * A model entry is either unpacked as a .zip holding exactly one model, copied as a ready
 * .vlmodel3d bundle, or packaged together with every asset under ".files/". A procedural surface
 * recipe is rebuilt as a single-GLB bundle instead. Both routes write the bundle to a temporary
 * file that is deleted on close, upload it through the sink under an import key scoped to the
 * organization, and serialize the native properties into the element JSON. The reverse step writes
 * a surface recipe back as JPRES fields and converts colours between sRGB bytes and scRGB.
 */
using System.IO.Compression;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Model3D;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Windows.Model3D;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal static partial class JpresAdditionalObjectReader
{
    /// <summary>
    /// Entries under this prefix are the model's asset set, and the prefix is cut off to give each
    /// file's name inside the bundle.
    /// </summary>
    private const string AssetPrefix = ".files/";
    /// <summary>
    /// Caps the number of asset entries a raw model may pull in; an empty asset set is rejected as
    /// well.
    /// </summary>
    private const int MaximumAssetFiles = 4096;
    /// <summary>
    /// Per-asset cap on the size declared in the zip directory.
    /// </summary>
    private const long MaximumAssetBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Cap on the running total of the declared asset sizes.
    /// </summary>
    private const long MaximumAssetPayloadBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Cap on a single entry copied whole by CopyBoundedAsync, that is the .zip and .vlmodel3d
    /// sources.
    /// </summary>
    private const long MaximumSourceBytes = 528L * 1024 * 1024;

    /// <summary>
    /// Picks the import path from the entry's extension, compared case-insensitively; any extension
    /// other than .zip or .vlmodel3d is treated as a raw model inside .files/.
    /// </summary>
    internal static async Task<ImportedElement> ReadModelAsync(
        JsonElement source,
        ElementBounds bounds,
        int zIndex,
        ZipArchive archive,
        ZipArchiveEntry modelEntry,
        Guid organizationId,
        IImportImageSink sink,
        IImportDiagnostics log,
        CancellationToken ct,
        double opacity = 1)
    {
        // Rejected before admission, so a malformed object never reaches the importer.
        if (source.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("JPRES 3D: объект модели повреждён.");
        }

        // The whole import, upload included, runs inside RunAdmissionAsync with the same token.
        return await NativeModel3DResourceImporter.RunAdmissionAsync(async () =>
        {
            string extension = Path.GetExtension(modelEntry.Name);
            using FileStream bundle = CreateTemporaryBundle();
            // An error is stored rather than thrown so that an asset left open can still be closed
            // below; if closing also fails, both errors are thrown together as an
            // AggregateException.
            NativeModel3DAsset? sourceAsset = null;
            Exception? sourceFailure = null;
            try
            {
                if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    NativeModel3DArchiveWorkspace? workspace = null;
                    using FileStream temporary = CreateTemporaryBundle();
                    try
                    {
                        // The nested archive is copied into its own temp file first, and then
                        // rewound so that extraction reads it from the start.
                        await CopyBoundedAsync(modelEntry, temporary, MaximumSourceBytes, ct).ConfigureAwait(false);
                        temporary.Position = 0;
                        workspace = await NativeModel3DArchive
                            .ExtractAsync(temporary, ct).ConfigureAwait(false);
                        // Any count other than one, zero included, is rejected, because there is
                        // no rule for choosing a model.
                        if (workspace.Models.Count != 1)
                        {
                            throw new NotSupportedException(
                                "JPRES 3D: архив содержит несколько моделей; автоматический выбор неоднозначен.");
                        }

                        // Workspace model paths use forward slashes; they are converted to the
                        // platform separator before being joined to the root.
                        string modelPath = Path.Combine(
                            workspace.RootPath,
                            workspace.Models[0].Replace('/', Path.DirectorySeparatorChar));
                        // Preparation runs on the thread pool and takes the workspace root as the
                        // root the model is prepared in.
                        sourceAsset = await Task.Run(() =>
                            NativeModel3DAsset.PrepareInRoot(
                                NativeModel3DRuntimePaths.Library, modelPath, workspace.RootPath), ct)
                            .ConfigureAwait(false);
                        foreach (string diagnostic in sourceAsset.Diagnostics)
                        {
                            log.LogWarning("JPRES 3D: {0}", diagnostic);
                        }
                        // Closing and clearing the asset here means the shared close after the
                        // catch does nothing on success.
                        await sourceAsset.WriteBundleAsync(bundle, ct, workspace).ConfigureAwait(false);
                        sourceAsset.CloseChecked();
                        sourceAsset = null;
                    }
                    finally
                    { workspace?.Dispose(); }
                }
                else if (extension.Equals(".vlmodel3d", StringComparison.OrdinalIgnoreCase))
                {
                    // The .vlmodel3d file is itself the upload stream; it is prepared only for
                    // validation and diagnostics and is never rewritten.
                    await CopyBoundedAsync(modelEntry, bundle, MaximumSourceBytes, ct).ConfigureAwait(false);
                    bundle.Position = 0;
                    sourceAsset = await NativeModel3DAsset.PrepareBundleAsync(
                        NativeModel3DRuntimePaths.Library, bundle, ct).ConfigureAwait(false);
                    foreach (string diagnostic in sourceAsset.Diagnostics)
                    {
                        log.LogWarning("JPRES 3D: {0}", diagnostic);
                    }
                }
                else
                {
                    using FileStream temporary = CreateTemporaryBundle();
                    // Any other extension is packaged with its sibling assets into an intermediate
                    // bundle, prepared, and rewritten into the upload bundle without a workspace.
                    await CaptureRawModelAsync(archive, modelEntry, temporary, ct).ConfigureAwait(false);
                    temporary.Position = 0;
                    sourceAsset = await NativeModel3DAsset.PrepareBundleAsync(
                        NativeModel3DRuntimePaths.Library, temporary, ct).ConfigureAwait(false);
                    foreach (string diagnostic in sourceAsset.Diagnostics)
                    {
                        log.LogWarning("JPRES 3D: {0}", diagnostic);
                    }
                    await sourceAsset.WriteBundleAsync(bundle, ct, null).ConfigureAwait(false);
                }
                // Covers the .vlmodel3d and raw paths, which still hold an open asset at this
                // point.
                sourceAsset?.CloseChecked();
                sourceAsset = null;
            }
            catch (Exception exception) { sourceFailure = exception; }
            // Runs only when the try block exited early and left the asset open.
            try { sourceAsset?.CloseChecked(); } catch (Exception exception)
            {
                sourceFailure = sourceFailure is null ? exception : new AggregateException(sourceFailure, exception);
            }
            // Rethrows with the original stack trace kept.
            if (sourceFailure is not null) { ExceptionDispatchInfo.Capture(sourceFailure).Throw(); }
            ct.ThrowIfCancellationRequested();
            // The "N" format gives 32 hex digits with no hyphens, so each upload gets a fresh name
            // under the organization's import folder.
            string key = $"import/{organizationId}/{Guid.NewGuid():N}.vlmodel3d";
            // Writing left the stream at its end, so it is rewound before uploading.
            bundle.Position = 0;
            await sink.UploadObjectAsync(key, bundle, "application/octet-stream", ct)
                .ConfigureAwait(false);
            var properties = new NativeModel3DProperties { SourcePath = key };
            // Runs after SourcePath is set, so only yaw, pitch and zoom can be changed.
            RestoreNativeView(source, properties, log);
            return CreateNative(properties, key, bounds, zIndex, opacity, "model");
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// GetProperty throws when "nativeProperties" is missing; a JSON null deserializes to null and
    /// is rejected. Any "sourcePath" stored in the document is replaced by the given value.
    /// </summary>
    internal static Dictionary<string, object> ReadNativeProperties(JsonElement properties, string sourcePath)
    {
        Dictionary<string, object>? values = JsonSerializer.Deserialize<Dictionary<string, object>>(
            properties.GetProperty("nativeProperties"));
        if (values is null)
        {
            throw new InvalidDataException("JPRES 3D: отсутствуют свойства нативной модели.");
        }
        values["sourcePath"] = sourcePath;
        return values;
    }

    /// <summary>
    /// Applies the optional callaviaNativeView extension all or nothing: any invalid member logs a
    /// warning and leaves every property as it was.
    /// </summary>
    private static void RestoreNativeView(
        JsonElement source, NativeModel3DProperties properties, IImportDiagnostics log)
    {
        if (!source.TryGetProperty("callaviaNativeView", out JsonElement view))
        {
            return;
        }
        // Taking four members is enough to detect more than three without enumerating an oversized
        // object.
        JsonProperty[] fields = view.ValueKind == JsonValueKind.Object
            ? view.EnumerateObject().Take(4).ToArray()
            : [];
        // Rejects anything other than an object, more than three members, unknown names and
        // repeated names; for example {"zoom":2,"zoom":3} fails the distinct-count check.
        if (view.ValueKind != JsonValueKind.Object || fields.Length > 3
            || fields.Any(field => field.Name is not ("yawRadians"
                or "pitchRadians" or "zoom"))
            || fields.Select(field => field.Name).Distinct(StringComparer.Ordinal).Count()
                != fields.Length)
        {
            log.LogWarning("JPRES 3D: некорректное расширение callaviaNativeView сохранено без применения.");
            return;
        }
        // Values are gathered first and applied only after all have passed.
        Dictionary<string, float> values = new(StringComparer.Ordinal);
        foreach (JsonProperty field in fields)
        {
            // The magnitude check keeps the float cast in range, and zoom must lie in [0.1, 100]:
            // a zoom of 0.05 discards a valid yaw as well.
            if (field.Value.ValueKind != JsonValueKind.Number
                || !field.Value.TryGetDouble(out double value) || !double.IsFinite(value)
                || Math.Abs(value) > float.MaxValue
                || (field.Name == "zoom" && (value is < .1 or > 100)))
            {
                log.LogWarning(
                    "JPRES 3D: некорректное значение callaviaNativeView.{0} сохранено без применения.",
                    field.Name);
                return;
            }
            values.Add(field.Name, (float)value);
        }
        if (values.TryGetValue("yawRadians", out float yaw))
        {
            properties.YawRadians = yaw;
        }
        if (values.TryGetValue("pitchRadians", out float pitch))
        {
            properties.PitchRadians = pitch;
        }
        if (values.TryGetValue("zoom", out float zoom))
        {
            properties.Zoom = zoom;
        }
    }

    /// <summary>
    /// Wraps the storage key, the exported properties, the opacity and the kind ("model" or
    /// "surface") in an ordinal-keyed dictionary, and stores it as the element's JSON payload.
    /// </summary>
    private static ImportedElement CreateNative(
        NativeModel3DProperties properties,
        string key,
        ElementBounds bounds,
        int zIndex,
        double opacity,
        string kind)
    {
        var native = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["storageKey"] = key,
            ["nativeModel3d"] = true,
            ["nativeProperties"] = properties.ExportProperties(),
            ["opacity"] = opacity,
            ["kind"] = kind,
        };
        string json = JsonSerializer.Serialize(native);
        return new ImportedElement(
            ElementType.Model3D, bounds, json, zIndex, default(Guid), 0, null, false, true, null);
    }

    /// <summary>
    /// Each call gets a unique name; CreateNew fails if that name already exists, no sharing is
    /// allowed, and the file is deleted when the stream is disposed.
    /// </summary>
    private static FileStream CreateTemporaryBundle() =>
        new(Path.Combine(Path.GetTempPath(),
                $"CallaVia.Jpres3D.{Guid.NewGuid():N}.vlmodel3d"),
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
            65536, FileOptions.DeleteOnClose | FileOptions.Asynchronous);

    /// <summary>
    /// Bundles every non-directory entry under .files/ (directory entries have an empty Name), with
    /// the main entry named by its path relative to the prefix.
    /// </summary>
    internal static async Task CaptureRawModelAsync(
        ZipArchive archive,
        ZipArchiveEntry main,
        Stream destination,
        CancellationToken ct)
    {
        if (!main.FullName.StartsWith(AssetPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("JPRES 3D: файл модели находится вне каталога .files.");
        }
        ZipArchiveEntry[] assets = [.. archive.Entries.Where(entry =>
            entry.FullName.StartsWith(AssetPrefix, StringComparison.OrdinalIgnoreCase)
            && entry.Name.Length > 0)];
        // The main entry sits under the prefix, so an empty set means it was a directory entry.
        if (assets.Length is > MaximumAssetFiles or 0)
        {
            throw new InvalidDataException("JPRES 3D: превышен предел количества ресурсов.");
        }
        // The total is compared by subtraction, so the sum never overflows: with 500 MiB already
        // declared, a 20 MiB asset exceeds the remaining 12 MiB and is rejected.
        long declared = 0;
        foreach (ZipArchiveEntry asset in assets)
        {
            if (asset.Length > MaximumAssetBytes
                || asset.Length > MaximumAssetPayloadBytes - declared)
            {
                throw new InvalidDataException("JPRES 3D: превышен предел размера комплекта ресурсов модели.");
            }
            declared += asset.Length;
        }
        // Every opened stream is tracked, so all of them are disposed even if a later Open or the
        // bundle write throws.
        var opened = new List<Stream>();
        try
        {
            var files = new List<NativeModel3DBundleFile>(assets.Length);
            foreach (ZipArchiveEntry entry in assets)
            {
                ct.ThrowIfCancellationRequested();
                Stream input = entry.Open();
                opened.Add(input);
                files.Add(new NativeModel3DBundleFile(
                    entry.FullName[AssetPrefix.Length..], input));
            }
            await NativeModel3DAssetBundle.WriteAsync(destination,
                    main.FullName[AssetPrefix.Length..], files,
                    aliases: [], ct)
                .ConfigureAwait(false);
        }
        finally
        {
            foreach (Stream input in opened) { input.Dispose(); }
        }
    }

    /// <summary>
    /// Copies in 64 KiB chunks and holds the actual stream to the declared length: reading more
    /// than the declared size fails at once, and reading less fails at the end.
    /// </summary>
    private static async Task CopyBoundedAsync(
        ZipArchiveEntry entry,
        Stream destination,
        long maximum,
        CancellationToken ct)
    {
        if (entry.Length is < 0 || entry.Length > maximum)
        {
            throw new InvalidDataException("JPRES 3D: превышен предел размера модели.");
        }
        await using Stream input = entry.Open();
        var buffer = new byte[64 * 1024];
        long copied = 0;
        while (true)
        {
            int read = await input.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0) { break; }
            // For example, with 100 bytes declared, a first read of 120 bytes throws before
            // anything is written.
            if (read > entry.Length - copied)
            {
                throw new InvalidDataException("JPRES 3D: размер ресурса не совпадает с каталогом архива.");
            }
            copied += read;
            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        if (copied != entry.Length)
        {
            throw new InvalidDataException("JPRES 3D: ресурс модели обрезан.");
        }
    }

    /// <summary>
    /// Builds the procedural definition, renders it to GLB, wraps that GLB as the bundle's only
    /// file, "surface.glb", and uploads the bundle like a model.
    /// </summary>
    internal static async Task<ImportedElement> ReadSurfaceAsync(
        JsonElement source,
        ElementBounds bounds,
        int zIndex,
        Guid organizationId,
        IImportImageSink sink,
        IImportDiagnostics log,
        CancellationToken ct,
        double opacity = 1)
    {
        ct.ThrowIfCancellationRequested();
        NativeModel3DProceduralDefinition definition = ReadSurfaceDefinition(source);
        byte[] glb;
        try
        {
            // Geometry is generated on the thread pool; format and argument errors become
            // NotSupportedException with the cause kept as the inner exception, and other errors
            // propagate unchanged.
            glb = await Task.Run(() => definition.CreateGlb(ct), ct).ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is FormatException or ArgumentException)
        {
            throw new NotSupportedException(
                "JPRES 3D: формула или геометрия поверхности не переносится нативным построителем.", exception);
        }
        using FileStream bundle = CreateTemporaryBundle();
        // The stream wraps the generated array read-only, without copying it.
        using var model = new MemoryStream(glb, writable: false);
        await NativeModel3DAssetBundle.WriteAsync(
                bundle, "surface.glb",
                [new NativeModel3DBundleFile("surface.glb", model)], aliases: [], ct)
            .ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        string key = $"import/{organizationId}/{Guid.NewGuid():N}.vlmodel3d";
        var properties = new NativeModel3DProperties();
        properties.SetSource(key, definition);
        // LookDirection is optional, and a zero vector is skipped because SurfaceOrientation
        // throws on it.
        if (TryReadVector(source, "LookDirection", out Vector3 sourceLook)
            && sourceLook != Vector3.Zero)
        {
            (properties.YawRadians, properties.PitchRadians) =
                SurfaceOrientation(sourceLook);
        }
        // Runs after the LookDirection mapping, so an explicit callaviaNativeView yaw or pitch
        // overrides the derived one.
        RestoreNativeView(source, properties, log);
        // Logged for every surface, since the source camera cannot be reproduced exactly.
        log.LogWarning(
            "JPRES 3D: поверхность сохранена редактируемой; Rows/Columns задают прямоугольную сетку точек. "
            + "Нативная камера сохраняет направление взгляда и автоматически вписывает модель; исходные "
            + "CameraPosition, UpDirection, LookDirection сохранены для обратного экспорта, но точные смещение, "
            + "крен и масштаб камеры Jalinga в Studio не воспроизводятся.");
        bundle.Position = 0;
        await sink.UploadObjectAsync(key, bundle, "application/octet-stream", ct).ConfigureAwait(false);
        return CreateNative(properties, key, bounds, zIndex, opacity, "surface");
    }

    /// <summary>
    /// The surface recipe a JPRES surface object stores (the fields CreateSurfaceFields writes):
    /// the function, its x/y ranges, grid rows and columns, and the two gradient colours.
    /// </summary>
    private static NativeModel3DProceduralDefinition ReadSurfaceDefinition(JsonElement source)
    {
        // The formula is the one mandatory text field; the four range fields are also mandatory
        // through ReadFiniteNumber, while the colours may be absent.
        if (!source.TryGetProperty("Function", out JsonElement function) || function.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(function.GetString()))
        {
            throw new InvalidDataException("JPRES 3D: поверхность без формулы.");
        }
        // Returns null for a missing, non-integer or out-of-Int32 value, or for a count of one or
        // less, so a Rows of 1 is stored as null.
        static int? Count(JsonElement source, string name) =>
            source.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out int count) && count > 1
                ? count
                : null;
        // The with expression starts from default settings, so fields not set here keep their
        // defaults.
        var defaults = new NativeModel3DSurfaceSettings();
        return new NativeModel3DProceduralDefinition
        {
            IsSurface = true,
            Surface = defaults with
            {
                Expression = function.GetString()!,
                XMin = ReadFiniteNumber(source, "MinX"),
                XMax = ReadFiniteNumber(source, "MaxX"),
                YMin = ReadFiniteNumber(source, "MinY"),
                YMax = ReadFiniteNumber(source, "MaxY"),
                Rows = Count(source, "Rows"),
                Columns = Count(source, "Columns"),
                ColorFrom = source.TryGetProperty("Color1", out JsonElement from) ? ReadColor(from) : defaults.ColorFrom,
                ColorTo = source.TryGetProperty("Color2", out JsonElement to) ? ReadColor(to) : defaults.ColorTo,
            },
        };
    }

    /// <summary>
    /// Inverse of ReadSurfaceDefinition; a null row or column count is written as Segments + 1, so
    /// 32 segments give 33.
    /// </summary>
    internal static JsonObject CreateSurfaceFields(NativeModel3DProceduralDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (!definition.IsSurface)
        {
            throw new ArgumentException("A surface recipe is required.", nameof(definition));
        }
        NativeModel3DSurfaceSettings surface = definition.Surface;
        return new JsonObject
        {
            ["Function"] = surface.Expression,
            ["MinX"] = surface.XMin,
            ["MaxX"] = surface.XMax,
            ["MinY"] = surface.YMin,
            ["MaxY"] = surface.YMax,
            ["Rows"] = surface.Rows ?? surface.Segments + 1,
            ["Columns"] = surface.Columns ?? surface.Segments + 1,
            ["Color1"] = ColorFields(surface.ColorFrom),
            ["Color2"] = ColorFields(surface.ColorTo),
        };
    }

    /// <summary>
    /// Writes both byte channels and scRGB channels; colour bytes pass through the sRGB decoding
    /// curve, while alpha is only divided by 255.
    /// </summary>
    private static JsonObject ColorFields(ColorRgba color)
    {
        static double Linear(byte component)
        {
            // For example, 128 becomes 0.502, which is above the 0.04045 knee, so ((0.502 + 0.055)
            // / 1.055)^2.4 gives about 0.216.
            double value = component / 255d;
            return value <= .04045
                ? value / 12.92
                : Math.Pow((value + .055) / 1.055, 2.4);
        }
        return new JsonObject
        {
            ["A"] = color.A,
            ["R"] = color.R,
            ["G"] = color.G,
            ["B"] = color.B,
            ["ScA"] = color.A / 255d,
            ["ScR"] = Linear(color.R),
            ["ScG"] = Linear(color.G),
            ["ScB"] = Linear(color.B),
        };
    }

    /// <summary>
    /// Flips the source Y axis and derives yaw from x against Y and pitch from -z against the
    /// horizontal length. Looking along (0,1,0) gives (0, 0); looking along (0,0,-1) gives yaw
    /// atan2(0,0) = 0 and pitch π/2.
    /// </summary>
    internal static (float Yaw, float Pitch) SurfaceOrientation(Vector3 sourceLookDirection)
    {
        if (!float.IsFinite(sourceLookDirection.X)
            || !float.IsFinite(sourceLookDirection.Y)
            || !float.IsFinite(sourceLookDirection.Z)
            || sourceLookDirection == Vector3.Zero)
        {
            throw new InvalidDataException("JPRES 3D: некорректное направление камеры.");
        }
        double x = sourceLookDirection.X;
        double z = sourceLookDirection.Z;
        double sceneY = -sourceLookDirection.Y;
        double horizontal = Math.Sqrt((x * x) + (sceneY * sceneY));
        return ((float)Math.Atan2(x, -sceneY), (float)Math.Atan2(-z, horizontal));
    }

    /// <summary>
    /// GetProperty throws on a missing member and GetDouble throws on a non-number, so the field is
    /// effectively required.
    /// </summary>
    private static double ReadFiniteNumber(JsonElement source, string name)
    {
        double value = source.GetProperty(name).GetDouble();
        if (!double.IsFinite(value))
        {
            throw new InvalidDataException($"JPRES 3D: неконечное значение {name}.");
        }
        return value;
    }

    /// <summary>
    /// Each coordinate may be written as "_x" or "X", with the underscore form checked first; a
    /// missing, non-numeric, non-finite or out-of-float-range coordinate returns false with the
    /// default vector.
    /// </summary>
    private static bool TryReadVector(JsonElement source, string name, out Vector3 vector)
    {
        vector = default;
        if (!source.TryGetProperty(name, out JsonElement node) || node.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        static double? Coordinate(JsonElement node, string field, string alias)
        {
            JsonElement value;
            if (!node.TryGetProperty(field, out value) && !node.TryGetProperty(alias, out value))
            {
                return null;
            }
            return value.ValueKind == JsonValueKind.Number
                    && value.TryGetDouble(out double number)
                    && double.IsFinite(number)
                ? number
                : null;
        }
        // All three coordinates must be present and valid, or the whole vector is rejected.
        if (Coordinate(node, "_x", "X") is not { } x
            || Coordinate(node, "_y", "Y") is not { } y
            || Coordinate(node, "_z", "Z") is not { } z
            || Math.Abs(x) > float.MaxValue || Math.Abs(y) > float.MaxValue || Math.Abs(z) > float.MaxValue)
        {
            return false;
        }
        vector = new((float)x, (float)y, (float)z);
        return true;
    }

    /// <summary>
    /// When all four byte fields are present they take precedence; GetByte throws unless each is an
    /// integer from 0 to 255. Otherwise the scRGB fields are required.
    /// </summary>
    private static ColorRgba ReadColor(JsonElement color)
    {
        static byte Channel(JsonElement source, string name, bool alpha)
        {
            double value = ReadFiniteNumber(source, name);
            if (value is < 0 or > 1)
            {
                throw new InvalidDataException("JPRES 3D: цвет вне диапазона scRGB.");
            }
            // Colour channels are sRGB-encoded and alpha is kept linear; 0.216 encodes to about
            // 0.502, which rounds to 128, so ColorFields' output reads back as the same byte.
            double linear = alpha ? value : value <= .0031308 ? value * 12.92 : 1.055 * Math.Pow(value, 1 / 2.4) - .055;
            return (byte)Math.Clamp(Math.Round(linear * 255, MidpointRounding.AwayFromZero), 0, 255);
        }
        if (color.TryGetProperty("R", out JsonElement r) && color.TryGetProperty("G", out JsonElement g)
            && color.TryGetProperty("B", out JsonElement b) && color.TryGetProperty("A", out JsonElement a))
        {
            return new(r.GetByte(), g.GetByte(), b.GetByte(), a.GetByte());
        }
        return new(
            Channel(color, "ScR", false),
            Channel(color, "ScG", false),
            Channel(color, "ScB", false),
            Channel(color, "ScA", true));
    }
}
