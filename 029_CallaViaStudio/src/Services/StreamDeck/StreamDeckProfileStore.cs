/*
 * Reads and writes a StreamDeckProfile as JSON on disk, reporting file, JSON and validation
 * failures as StreamDeckProfileException with a stable diagnostic code and a user-facing message.
 * Loading checks existence and size, deserializes with strict options, runs the profile's
 * migration and normalization steps, then validates. Saving clones, migrates and validates first,
 * then writes to a temporary file in the target folder that replaces the destination.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Carries a required diagnostic code next to the message; a blank code throws ArgumentException at
/// construction.
/// </summary>
public sealed class StreamDeckProfileException : Exception
{
    public StreamDeckProfileException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = string.IsNullOrWhiteSpace(code)
            ? throw new ArgumentException("Diagnostic code is required.", nameof(code))
            : code;
    }

    public string Code { get; }
}

public sealed class StreamDeckProfileStore
{
    /// <summary>
    /// 2 MiB, i.e. 2,097,152 bytes. Files of 0 bytes or larger than this are refused before any
    /// reading starts.
    /// </summary>
    internal const long MaximumProfileLength = 2L * 1024L * 1024L;
    /// <summary>
    /// Web defaults plus strict parsing: comments, trailing commas and JSON properties with no
    /// matching member are rejected. Nesting deeper than 16 levels also fails, and all of these
    /// surface as JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowTrailingCommas = false,
        MaxDepth = 16,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    public async System.Threading.Tasks.Task<StreamDeckProfile> LoadAsync(
        string path,
        System.Threading.CancellationToken cancellationToken = default)
    {
        string fullPath = NormalizePath(path);
        var info = new FileInfo(fullPath);
        if (!info.Exists)
            throw new StreamDeckProfileException("streamdeck.profile.file.not-found", "Файл профиля Stream Deck не найден.");
        if (info.Length <= 0 || info.Length > MaximumProfileLength)
            throw new StreamDeckProfileException("streamdeck.profile.file.size", "Размер профиля Stream Deck должен быть от 1 байта до 2 МБ.");

        try
        {
            await using var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 16_384,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // A JSON literal null deserializes to null. The ?. calls below then do nothing, and
            // the null check after validation reports the empty-profile message.
            StreamDeckProfile? profile = await JsonSerializer.DeserializeAsync<StreamDeckProfile>(
                    stream,
                    JsonOptions,
                    cancellationToken)
                .ConfigureAwait(false);
            // Migrations run before validation, so older files that use retired or missing actions
            // still load. The order matches the Profile setter in StreamDeckSettings.
            profile?.MigrateRetiredTeleprompterAction();
            profile?.EnsureProjectionTeleprompterToggle();
            profile?.EnsureAndroidTvPowerActions();
            profile?.MoveBackButtonsFirst();
            profile?.NormalizeAdjustmentPairs();

            var issues = StreamDeckProfileValidator.Validate(profile);
            if (profile is null || issues.Count != 0)
            {
                // Only the first validation issue reaches the caller.
                string message = issues.Count == 0 ? "Профиль Stream Deck пуст." : issues[0].Message;
                throw new StreamDeckProfileException("streamdeck.profile.invalid", message);
            }

            return profile;
        }
        catch (StreamDeckProfileException)
        {
            // Codes raised inside the try pass through unchanged. Cancellation exceptions are not
            // caught here and propagate as they are.
            throw;
        }
        catch (JsonException exception)
        {
            throw new StreamDeckProfileException("streamdeck.profile.json.invalid", "Файл не является корректным профилем Stream Deck.", exception);
        }
        catch (IOException exception)
        {
            throw new StreamDeckProfileException("streamdeck.profile.read.failed", "Не удалось прочитать профиль Stream Deck.", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new StreamDeckProfileException("streamdeck.profile.read.denied", "Нет доступа к файлу профиля Stream Deck.", exception);
        }
    }

    public async System.Threading.Tasks.Task SaveAsync(
        string path,
        StreamDeckProfile profile,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Works on a clone so the migration does not change the caller's object. Only the
        // teleprompter migration runs here, not the other load-time normalizations.
        profile = profile.Clone();
        profile.MigrateRetiredTeleprompterAction();

        // Validation happens before any file system work, so an invalid profile leaves the
        // destination untouched.
        var issues = StreamDeckProfileValidator.Validate(profile);
        if (issues.Count != 0)
            throw new StreamDeckProfileException("streamdeck.profile.invalid", issues[0].Message);

        string fullPath = NormalizePath(path);
        string? directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            throw new StreamDeckProfileException("streamdeck.profile.directory.not-found", "Папка для сохранения профиля Stream Deck не найдена.");

        // The temporary file sits in the destination's folder, named with a dot prefix and a
        // 32-digit GUID so names don't collide. CreateNew refuses to open a file that already
        // exists.
        string temporaryPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // The using block closes the stream before the move, so the destination is replaced
            // only after the whole document has been written and flushed.
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16_384,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, profile, JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // overwrite: true replaces an existing profile. If any earlier step fails, the
            // previous file is left as it was.
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        catch (StreamDeckProfileException)
        {
            throw;
        }
        catch (IOException exception)
        {
            throw new StreamDeckProfileException("streamdeck.profile.write.failed", "Не удалось сохранить профиль Stream Deck.", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new StreamDeckProfileException("streamdeck.profile.write.denied", "Нет доступа к папке профиля Stream Deck.", exception);
        }
        finally
        {
            // Runs on every path. After a successful move the temporary path no longer exists, so
            // this only removes leftovers from a failed or cancelled write.
            try
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch (IOException)
            {
                // Best effort: never hide the actual save result.
            }
            catch (UnauthorizedAccessException)
            {
                // Best effort: never hide the actual save result.
            }
        }
    }

    /// <summary>
    /// Blank paths throw ArgumentException, which reaches callers unwrapped. Relative paths are
    /// resolved against the current directory.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Profile path is required.", nameof(path));
        return Path.GetFullPath(path);
    }
}
