/*
 * Keeps one marker file per native process run in a sentinel directory, so that a later start can
 * tell which earlier runs never shut down cleanly. Begin takes a directory-wide named mutex and
 * reads every other run_*.json marker. It asks the process probe whether each recorded process is
 * still alive, then writes its own marker carrying an unclean-shutdown count capped at 2. Only
 * after that write are prior markers turned into evidence: corrupt, unsupported-schema and
 * dead-process markers are moved into an evidence subfolder under a per-marker mutex, while
 * unreadable and indeterminate ones stay where they are. CompleteCleanShutdown re-reads its own
 * marker, checks it still names this run, and deletes it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Single-writer crash tombstone for one native process.
/// Begin first evaluates immutable prior markers, then atomically creates and syncs the current marker.
/// CompleteCleanShutdown deletes only the exact marker it created; failed and orphan markers remain durable.
/// </summary>
internal sealed class CrashSessionSentinel
{
    /// <summary>
    /// CamelCase naming makes the written property names match the raw "schemaVersion" lookup in
    /// InspectPriorMarker. The same options serve both writing and deserializing, so the names
    /// round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions MarkerJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Supported marker schema. Other values are never read as this schema: the original file is moved aside unchanged as evidence.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Marker names are this prefix, the RunId as 32 hex digits (format "N"), then the extension.
    /// The enumeration pattern depends on the same prefix and extension.
    /// </summary>
    private const string MarkerPrefix = "run_";
    private const string MarkerExtension = ".json";
    /// <summary>
    /// Subfolder of the sentinel directory that receives claimed markers under their original file
    /// names.
    /// </summary>
    private const string EvidenceDirectoryName = "evidence";

    /// <summary>
    /// Prefix for the named mutexes that serialize sentinel sessions and prior-marker claims.
    /// </summary>
    private const string ClaimMutexPrefix = "CallaVia.Studio.CrashSentinel.Claim.";

    /// <summary>
    /// Guarded by _completionGate and set only once the owned marker is known to be absent.
    /// </summary>
    private bool _isCompleted;
    private readonly object _completionGate = new();

    /// <summary>
    /// Private: instances come only from BeginUnderLock, after the current marker has been written
    /// to disk.
    /// </summary>
    private CrashSessionSentinel(
        CrashRunIdentity currentRun,
        string currentMarkerPath,
        IReadOnlyList<CrashRunEvidence> priorRunEvidence)
    {
        CurrentRun = currentRun;
        CurrentMarkerPath = currentMarkerPath;
        PriorRunEvidence = priorRunEvidence;
    }

    /// <summary>
    /// The exact run identity whose marker is owned by this instance.
    /// </summary>
    public CrashRunIdentity CurrentRun { get; }

    /// <summary>
    /// Path of the marker owned by this instance.
    /// </summary>
    public string CurrentMarkerPath { get; }

    /// <summary>
    /// Evidence gathered from prior markers. Malformed or indeterminate markers are retained for diagnostics.
    /// </summary>
    public IReadOnlyList<CrashRunEvidence> PriorRunEvidence { get; }

    /// <summary>
    /// True after two consecutive prior runs have been evidenced as unfinished. Claiming that evidence durably stores the count on the current marker.
    /// </summary>
    public bool ShouldOfferSafeMode
    {
        get
        {
            // The carried count reaches 2 only through a dead prior marker whose own count was at
            // least 1. Example: run A crashes with 0; run B finds A dead and stores 1; B crashes;
            // run C finds B dead and stores min(1+1, 2) = 2.
            if (CurrentRun.ConsecutiveUncleanShutdowns < 2)
            {
                return false;
            }

            // The count alone is not enough: this instance must also have claimed at least one
            // prior marker as an unclean shutdown. If another consumer won that claim, the
            // evidence is absent from this list and the result is false.
            foreach (CrashRunEvidence evidence in PriorRunEvidence)
            {
                if (evidence.Kind == CrashRunEvidenceKind.UncleanShutdown)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// True only after this instance has deleted its exact current marker.
    /// </summary>
    public bool IsCompleted
    {
        get
        {
            // Locking gives a read that cannot interleave with the flag update in
            // CompleteCleanShutdown.
            lock (_completionGate)
            {
                return _isCompleted;
            }
        }
    }

    /// <summary>
    /// Evaluates all prior markers before this process writes its marker, then durably creates the current marker.
    /// A same-directory named mutex serializes host sessions; if an earlier run is already evidenced, its count is carried into the current synchronized marker.
    /// </summary>
    public static CrashSessionSentinel Begin(
        string sentinelDirectoryPath,
        CrashRunIdentity currentRun,
        ICrashProcessProbe processProbe)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sentinelDirectoryPath);
        ArgumentNullException.ThrowIfNull(currentRun);
        ArgumentNullException.ThrowIfNull(processProbe);
        // Identity fields are checked before the filesystem is touched, so bad input leaves no
        // directory or marker behind.
        ValidateIdentity(currentRun);

        // Full-path normalization without a trailing separator makes "dir", "dir/" and relative
        // spellings hash to the same mutex name. It also fixes the base path used for markers.
        string fullDirectoryPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sentinelDirectoryPath));
        CreateSentinelDirectory(fullDirectoryPath);

        using Mutex claimLock = CreateClaimMutex(fullDirectoryPath);
        try
        {
            // Waits with no timeout, so Begin blocks while another session on the same directory
            // is inspecting and writing.
            claimLock.WaitOne();
        }
        catch (AbandonedMutexException)
        {
            // The previous owner crashed while serializing. Its marker still carries its streak and can be inspected below.
        }

        try
        {
            return BeginUnderLock(fullDirectoryPath, currentRun, processProbe);
        }
        finally
        {
            // Also reached after an AbandonedMutexException, because that exception still hands
            // ownership of the mutex to this thread.
            claimLock.ReleaseMutex();
        }
    }

    private static CrashSessionSentinel BeginUnderLock(
        string fullDirectoryPath,
        CrashRunIdentity currentRun,
        ICrashProcessProbe processProbe)
    {
        string currentMarkerPath = Path.Combine(
            fullDirectoryPath,
            MarkerPrefix + currentRun.RunId.ToString("N") + MarkerExtension);

        // The current run's own path is excluded. Sorting gives a fixed inspection and claim order
        // regardless of how the file system enumerates.
        string[] priorMarkerPaths = EnumeratePriorMarkerPaths(fullDirectoryPath, currentMarkerPath);
        List<(PriorMarkerInspection Inspection, CrashProcessObservation? Observation)> priorInspections = [];
        // Kept as the maximum across all dead prior markers, not a sum.
        int carriedConsecutiveUncleanShutdowns = 0;

        // Inspect every prior marker before creating this marker; a process cannot observe itself out of an unfinished streak.
        foreach (string priorMarkerPath in priorMarkerPaths)
        {
            PriorMarkerInspection? inspection = InspectPriorMarker(priorMarkerPath);
            // Null means the file or its directory vanished between enumeration and reading; such
            // markers are skipped entirely.
            if (inspection is null)
            {
                continue;
            }

            // Only Supported markers carry a run identity to probe; the other kinds get no
            // observation.
            CrashProcessObservation? observation = inspection.Kind == PriorMarkerInspectionKind.Supported
                ? processProbe.Observe(inspection.Run!)
                : null;

            // MatchesExpectedRun and Indeterminate leave the count unchanged; only a marker whose
            // process is gone or was replaced raises it.
            if (observation is
                {
                    Kind: CrashProcessObservationKind.NotRunning or CrashProcessObservationKind.DifferentProcess
                })
            {
                // Example: one dead marker with count 0 gives 1, another with count 1 gives min(2,
                // 2) = 2, and the maximum keeps 2. The cap keeps stored values inside the 0 to 2
                // range that ToValidatedIdentity accepts.
                carriedConsecutiveUncleanShutdowns = Math.Max(
                    carriedConsecutiveUncleanShutdowns,
                    Math.Min(inspection.Run!.ConsecutiveUncleanShutdowns + 1, 2));
            }

            priorInspections.Add((inspection, observation));
        }

        // The caller's count is replaced, not added to, by the value derived from prior markers.
        currentRun = currentRun with
        {
            ConsecutiveUncleanShutdowns = carriedConsecutiveUncleanShutdowns
        };
        // Writing before any claim means a crash during the evidence moves still leaves this run's
        // marker on disk with its carried count.
        WriteCurrentMarker(currentMarkerPath, currentRun);

        List<CrashRunEvidence> priorRunEvidence = [];
        foreach ((PriorMarkerInspection inspection, CrashProcessObservation? observation) in priorInspections)
        {
            // Claims use the observations taken before the write; no process is probed a second
            // time.
            CrashRunEvidence? evidence = EvaluatePriorMarker(fullDirectoryPath, inspection, observation);
            if (evidence is not null)
            {
                priorRunEvidence.Add(evidence);
            }
        }

        return new CrashSessionSentinel(currentRun, currentMarkerPath, priorRunEvidence.AsReadOnly());
    }

    /// <summary>
    /// Deletes this instance's exact marker after successful shutdown. A marker that cannot be read or does not match this run is left untouched.
    /// </summary>
    public void CompleteCleanShutdown()
    {
        // Serializes concurrent calls; once the flag is set, later calls return at once.
        lock (_completionGate)
        {
            if (_isCompleted)
            {
                return;
            }

            // An already-missing marker counts as a completed shutdown and raises no error.
            if (!File.Exists(CurrentMarkerPath))
            {
                _isCompleted = true;
                return;
            }

            // The owned marker is re-read through the same parser as prior markers, so a corrupt
            // or unreadable file fails the ownership check below.
            PriorMarkerInspection? inspection = InspectPriorMarker(CurrentMarkerPath);
            // Only RunId, process ID and process start ticks must match; product version and the
            // unclean count are not compared.
            if (inspection?.Run is null ||
                inspection.Kind != PriorMarkerInspectionKind.Supported ||
                inspection.Run.RunId != CurrentRun.RunId ||
                inspection.Run.ProcessId != CurrentRun.ProcessId ||
                inspection.Run.ProcessStartUtcTicks != CurrentRun.ProcessStartUtcTicks)
            {
                // Throwing here leaves _isCompleted false and the file in place, so a later call
                // repeats the check.
                throw new CrashSentinelException(
                    CrashSentinelOperation.CompleteCleanShutdown,
                    "marker_ownership_mismatch",
                    CurrentMarkerPath);
            }

            try
            {
                // The flag is set only after Delete returns; if Delete throws, the instance stays
                // incomplete.
                File.Delete(CurrentMarkerPath);
                _isCompleted = true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new CrashSentinelException(
                    CrashSentinelOperation.CompleteCleanShutdown,
                    "owned_marker_delete_failed",
                    CurrentMarkerPath,
                    exception);
            }
        }
    }

    /// <summary>
    /// Checks the same identity ranges as ToValidatedIdentity, except StartedUtc and the unclean
    /// count. Begin overwrites that count anyway.
    /// </summary>
    private static void ValidateIdentity(CrashRunIdentity identity)
    {
        if (identity.RunId == Guid.Empty)
        {
            throw new ArgumentException("Run ID must not be empty.", nameof(identity));
        }

        if (identity.ProcessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(identity), identity.ProcessId, "Process ID must be positive.");
        }

        if (identity.ProcessStartUtcTicks <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(identity),
                identity.ProcessStartUtcTicks,
                "Process start ticks must be positive.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(identity.ProductVersion);
    }

    /// <summary>
    /// Used for both the sentinel directory and the evidence subfolder. An existing directory is
    /// not an error, and IO or access failures become CrashSentinelException.
    /// </summary>
    private static void CreateSentinelDirectory(string directoryPath)
    {
        try
        {
            Directory.CreateDirectory(directoryPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new CrashSentinelException(
                CrashSentinelOperation.CreateSentinelDirectory,
                "sentinel_directory_create_failed",
                directoryPath,
                exception);
        }
    }

    private static string[] EnumeratePriorMarkerPaths(string directoryPath, string currentMarkerPath)
    {
        try
        {
            // The collection expression fully enumerates inside the try, so directory errors
            // raised during iteration are wrapped here rather than later.
            return
            [
                .. Directory.EnumerateFiles(directoryPath, MarkerPrefix + "*" + MarkerExtension)
                    .Where(path => !string.Equals(path, currentMarkerPath, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            ];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new CrashSentinelException(
                CrashSentinelOperation.EnumeratePriorMarkers,
                "prior_marker_enumeration_failed",
                directoryPath,
                exception);
        }
    }

    private static void WriteCurrentMarker(string markerPath, CrashRunIdentity identity)
    {
        // Serializing before opening the file means a serialization failure creates no file.
        byte[] markerBytes = JsonSerializer.SerializeToUtf8Bytes(
            CrashRunMarker.FromIdentity(identity),
            MarkerJsonOptions);

        try
        {
            using FileStream stream = new(
                markerPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.WriteThrough);

            stream.Write(markerBytes);
            // WriteThrough plus a flush to disk makes the marker durable before any prior marker
            // is moved.
            stream.Flush(flushToDisk: true);
        }
        catch (IOException exception) when (File.Exists(markerPath))
        {
            // The File.Exists filter separates a name collision, an existing marker for the same
            // RunId, from other IO failures, which fall to the next clause.
            throw new CrashSentinelException(
                CrashSentinelOperation.CreateCurrentMarker,
                "current_marker_already_exists",
                markerPath,
                exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new CrashSentinelException(
                CrashSentinelOperation.CreateCurrentMarker,
                "current_marker_create_failed",
                markerPath,
                exception);
        }
    }

    /// <summary>
    /// Returns null only when the file or its directory is gone. Read failures become Unreadable,
    /// carrying the HResult; content problems become Corrupt or UnsupportedSchema.
    /// </summary>
    private static PriorMarkerInspection? InspectPriorMarker(string markerPath)
    {
        byte[] markerBytes;
        try
        {
            markerBytes = ReadMarkerBytes(markerPath);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Also covers files over int.MaxValue bytes and files that shrink while being read:
            // ReadMarkerBytes then throws IOException or EndOfStreamException, which derives from
            // it.
            return new PriorMarkerInspection(
                MarkerPath: markerPath,
                Kind: PriorMarkerInspectionKind.Unreadable,
                Run: null,
                DiagnosticCode: "marker_read_failed",
                NumericDiagnostic: exception.HResult);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(markerBytes, new JsonDocumentOptions());
            // The version is read from the raw JSON before binding, so a marker of another schema
            // is never deserialized into this class. A non-object root, a missing property, or a
            // non-Int32 value all report "marker_schema_missing".
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("schemaVersion", out JsonElement versionElement) ||
                versionElement.ValueKind != JsonValueKind.Number ||
                !versionElement.TryGetInt32(out int schemaVersion))
            {
                return new PriorMarkerInspection(
                    MarkerPath: markerPath,
                    Kind: PriorMarkerInspectionKind.Corrupt,
                    Run: null,
                    DiagnosticCode: "marker_schema_missing");
            }

            // A different schema version cannot be read as this schema; the file is reported without being interpreted.
            if (schemaVersion != CurrentSchemaVersion)
            {
                // NumericDiagnostic carries the version found in the file, for example 2.
                return new PriorMarkerInspection(
                    MarkerPath: markerPath,
                    Kind: PriorMarkerInspectionKind.UnsupportedSchema,
                    Run: null,
                    DiagnosticCode: "marker_schema_unsupported",
                    NumericDiagnostic: schemaVersion);
            }

            // Binding type mismatches throw JsonException, caught below. ToValidatedIdentity turns
            // any out-of-range field into null, which is reported as "marker_fields_invalid".
            CrashRunMarker? marker = JsonSerializer.Deserialize<CrashRunMarker>(markerBytes, MarkerJsonOptions);
            CrashRunIdentity? identity = marker?.ToValidatedIdentity();
            return identity is null
                ? new PriorMarkerInspection(
                    MarkerPath: markerPath,
                    Kind: PriorMarkerInspectionKind.Corrupt,
                    Run: null,
                    DiagnosticCode: "marker_fields_invalid")
                : new PriorMarkerInspection(
                    MarkerPath: markerPath,
                    Kind: PriorMarkerInspectionKind.Supported,
                    Run: identity,
                    DiagnosticCode: string.Empty);
        }
        catch (JsonException)
        {
            // Catches both parse errors from JsonDocument.Parse and binding errors from
            // Deserialize.
            return new PriorMarkerInspection(
                MarkerPath: markerPath,
                Kind: PriorMarkerInspectionKind.Corrupt,
                Run: null,
                DiagnosticCode: "marker_json_invalid");
        }
    }

    /// <summary>
    /// FileShare.Delete allows another process to move or delete the marker while it is open here,
    /// so claim moves are not blocked by a reader.
    /// </summary>
    private static byte[] ReadMarkerBytes(string markerPath)
    {
        using FileStream stream = new(markerPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        // Larger files cannot fit one byte array; the IOException is reported by
        // InspectPriorMarker as Unreadable.
        if (stream.Length > int.MaxValue)
        {
            throw new IOException("Crash marker exceeds the supported in-memory size.");
        }

        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Returns null when there is nothing to report: the recorded process is still running, or
    /// another consumer claimed the marker first.
    /// </summary>
    private static CrashRunEvidence? EvaluatePriorMarker(
        string sentinelDirectoryPath,
        PriorMarkerInspection inspection,
        CrashProcessObservation? processObservation)
    {
        switch (inspection.Kind)
        {
            case PriorMarkerInspectionKind.Corrupt:
                return ClaimEvidence(
                    sentinelDirectoryPath,
                    inspection,
                    CrashRunEvidenceKind.CorruptMarker,
                    inspection.DiagnosticCode,
                    actualProcessStartUtcTicks: null);
            case PriorMarkerInspectionKind.UnsupportedSchema:
                return ClaimEvidence(
                    sentinelDirectoryPath,
                    inspection,
                    CrashRunEvidenceKind.UnsupportedSchema,
                    inspection.DiagnosticCode,
                    actualProcessStartUtcTicks: null);
            // Unreadable markers are left in place and not claimed. Their HResult travels in the
            // ActualProcessStartUtcTicks slot.
            case PriorMarkerInspectionKind.Unreadable:
                return new CrashRunEvidence(
                    Kind: CrashRunEvidenceKind.UnreadableMarker,
                    DiagnosticCode: inspection.DiagnosticCode,
                    MarkerPath: inspection.MarkerPath,
                    EvidencePath: null,
                    Run: null,
                    ActualProcessStartUtcTicks: inspection.NumericDiagnostic);
            case PriorMarkerInspectionKind.Supported:
                CrashRunIdentity run = inspection.Run!;
                // BeginUnderLock probes every Supported marker, so a missing observation means
                // this method was called outside that flow.
                if (processObservation is null)
                {
                    throw new InvalidOperationException("Supported marker requires a process observation.");
                }

                CrashProcessObservation observation = processObservation.Value;
                // A marker whose process is still the live owner stays untouched, and no evidence
                // is produced. Indeterminate markers are also left in place, but are reported.
                return observation.Kind switch
                {
                    CrashProcessObservationKind.MatchesExpectedRun => null,
                    CrashProcessObservationKind.NotRunning => ClaimEvidence(
                        sentinelDirectoryPath,
                        inspection,
                        CrashRunEvidenceKind.UncleanShutdown,
                        observation.DiagnosticCode ?? "process_not_running",
                        observation.ActualProcessStartUtcTicks),
                    CrashProcessObservationKind.DifferentProcess => ClaimEvidence(
                        sentinelDirectoryPath,
                        inspection,
                        CrashRunEvidenceKind.UncleanShutdown,
                        observation.DiagnosticCode ?? "process_identity_mismatch",
                        observation.ActualProcessStartUtcTicks),
                    CrashProcessObservationKind.Indeterminate => new CrashRunEvidence(
                        CrashRunEvidenceKind.ProcessStateIndeterminate,
                        observation.DiagnosticCode ?? "process_state_indeterminate",
                        inspection.MarkerPath,
                        EvidencePath: null,
                        run,
                        observation.ActualProcessStartUtcTicks),
                    _ => throw new InvalidOperationException($"Unknown process observation kind: {observation.Kind}.")
                };
            default:
                throw new InvalidOperationException($"Unknown prior marker inspection kind: {inspection.Kind}.");
        }
    }

    /// <summary>
    /// Moves one prior marker into the evidence folder under that marker's own named mutex. A null
    /// result means the marker was not claimed by this call.
    /// </summary>
    private static CrashRunEvidence? ClaimEvidence(
        string sentinelDirectoryPath,
        PriorMarkerInspection inspection,
        CrashRunEvidenceKind evidenceKind,
        string diagnosticCode,
        long? actualProcessStartUtcTicks)
    {
        // Create the evidence directory before taking the marker's claim lock.
        string evidenceDirectoryPath = Path.Combine(sentinelDirectoryPath, EvidenceDirectoryName);
        // The evidence directory is created before the per-marker mutex is taken, so a directory
        // failure never occurs while the lock is held.
        CreateSentinelDirectory(evidenceDirectoryPath);

        // The evidence file keeps the marker's base name, so the run_ prefix and RunId stay
        // visible in the evidence folder.
        string markerName = Path.GetFileNameWithoutExtension(inspection.MarkerPath);
        string evidencePath = Path.Combine(evidenceDirectoryPath, markerName + MarkerExtension);

        using Mutex claimLock = CreateClaimMutex(inspection.MarkerPath);
        bool ownsClaimLock;
        try
        {
            // A zero timeout means no waiting: if another consumer holds this marker's lock, the
            // claim is abandoned at once.
            ownsClaimLock = claimLock.WaitOne(millisecondsTimeout: 0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still grants ownership, so the claim proceeds.
            ownsClaimLock = true;
        }

        if (!ownsClaimLock)
        {
            // The original marker remains untouched while another consumer owns its claim lock.
            return null;
        }

        // With overwrite disabled, an evidence file of the same name makes the move fail. The
        // marker then stays in place and nothing is reported.
        try
        {
            // The marker becomes evidence only if it is still present at its original path.
            File.Move(inspection.MarkerPath, evidencePath, overwrite: false);
        }
        catch (FileNotFoundException)
        {
            // The marker disappeared before the move, meaning another consumer moved or deleted
            // it.
            return null;
        }
        catch (DirectoryNotFoundException) when (!File.Exists(inspection.MarkerPath))
        {
            return null;
        }
        catch (IOException) when (File.Exists(evidencePath) || !File.Exists(inspection.MarkerPath))
        {
            // Another consumer won the cross-process claim race; the winner owns the evidence.
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Reached for an access failure, or for an IOException while the marker is still
            // present and no evidence file exists. This aborts Begin with an exception.
            throw new CrashSentinelException(
                CrashSentinelOperation.ClaimPriorMarker,
                "prior_marker_claim_failed",
                inspection.MarkerPath,
                exception);
        }
        finally
        {
            // Runs on every path out of the try, including the early null returns.
            claimLock.ReleaseMutex();
        }

        // The evidence records both the original marker path and its new location.
        return new CrashRunEvidence(
            evidenceKind,
            diagnosticCode,
            inspection.MarkerPath,
            evidencePath,
            inspection.Run,
            actualProcessStartUtcTicks);
    }

    /// <summary>
    /// The upper-cased full path is hashed with SHA-256 to a 64-digit hex suffix, giving a
    /// fixed-length name that matches the case-insensitive path handling. Begin locks the directory
    /// path, while ClaimEvidence locks each marker path, so the two mutexes differ. Failures here
    /// report the ClaimPriorMarker operation even when locking the directory.
    /// </summary>
    private static Mutex CreateClaimMutex(string markerPath)
    {
        string fullPath = Path.GetFullPath(markerPath).ToUpperInvariant();
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullPath)));
        string name = ClaimMutexPrefix + hash;
        try
        {
            return new Mutex(false, name);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            throw new CrashSentinelException(
                CrashSentinelOperation.ClaimPriorMarker,
                "prior_marker_claim_lock_failed",
                markerPath,
                exception);
        }
    }

    private enum PriorMarkerInspectionKind
    {
        Supported = 0,
        Corrupt = 1,
        UnsupportedSchema = 2,
        Unreadable = 3
    }

    /// <summary>
    /// NumericDiagnostic holds the read HResult for Unreadable markers and the found version for
    /// UnsupportedSchema markers; otherwise it is null.
    /// </summary>
    private sealed record PriorMarkerInspection(
        string MarkerPath,
        PriorMarkerInspectionKind Kind,
        CrashRunIdentity? Run,
        string DiagnosticCode,
        long? NumericDiagnostic = null);

    /// <summary>
    /// The serialized shape of a marker file; it is bound by JsonSerializer and then checked by
    /// ToValidatedIdentity.
    /// </summary>
    private sealed class CrashRunMarker
    {
        public int SchemaVersion { get; init; }

        public Guid RunId { get; init; }

        public int ProcessId { get; init; }

        public long ProcessStartUtcTicks { get; init; }

        /// <summary>
        /// A missing startedUtc binds to default and is rejected during validation.
        /// </summary>
        public DateTimeOffset StartedUtc { get; init; }

        /// <summary>
        /// A missing productVersion binds to empty and fails the whitespace check during
        /// validation.
        /// </summary>
        public string ProductVersion { get; init; } = string.Empty;

        public int ConsecutiveUncleanShutdowns { get; init; }

        public static CrashRunMarker FromIdentity(CrashRunIdentity identity)
        {
            return new CrashRunMarker
            {
                SchemaVersion = CurrentSchemaVersion,
                RunId = identity.RunId,
                ProcessId = identity.ProcessId,
                ProcessStartUtcTicks = identity.ProcessStartUtcTicks,
                StartedUtc = identity.StartedUtc,
                ProductVersion = identity.ProductVersion,
                ConsecutiveUncleanShutdowns = identity.ConsecutiveUncleanShutdowns
            };
        }

        /// <summary>
        /// Returns null if any field is out of range. The 0 to 2 limit on the unclean count matches
        /// the cap applied when the count is carried forward.
        /// </summary>
        public CrashRunIdentity? ToValidatedIdentity()
        {
            if (SchemaVersion != CurrentSchemaVersion ||
                RunId == Guid.Empty ||
                ProcessId <= 0 ||
                ProcessStartUtcTicks <= 0 ||
                StartedUtc == default ||
                string.IsNullOrWhiteSpace(ProductVersion) ||
                ConsecutiveUncleanShutdowns is < 0 or > 2)
            {
                return null;
            }

            return new CrashRunIdentity(
                RunId,
                ProcessId,
                ProcessStartUtcTicks,
                StartedUtc,
                ProductVersion,
                ConsecutiveUncleanShutdowns);
        }
    }
}
