/*
 * Builds single-line "key=value" diagnostic messages for project sync and hands them to
 * DiagnosticsLogger at normal or warning level. Format writes a fixed set of fields in a fixed
 * order. Extra then appends optional free-form fields. Log and Warn accept pairs of alias
 * parameters (save/record, generation/headGeneration, error/exception, failureClass/failureKind),
 * and in each pair the first non-null value wins.
 */
using System.Globalization;
using System.Text;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.ProjectSync.Cloud;
using CallaVia.Studio.Services.ProjectSync.Integration;

namespace CallaVia.Studio.Services.ProjectSync;

internal static class ProjectSyncDiagnostics
{
    /// <summary>
    /// If both members of an alias pair are supplied, the first is used. For example, passing
    /// generation 3 and headGeneration 7 logs "gen=3", and headGeneration is ignored. failureClass
    /// and failureKind both end up under the single key "failure".
    /// </summary>
    internal static void Log(
        string source,
        string eventName,
        ProjectSyncCloudLink? link = null,
        ProjectSyncNativeSaveRecord? save = null,
        Guid? operationId = null,
        Guid? revisionId = null,
        long? generation = null,
        string? stage = null,
        int? attempt = null,
        string? outcome = null,
        Exception? error = null,
        ProjectSyncNativeSaveRecord? record = null,
        long? headGeneration = null,
        string? component = null,
        string? kind = null,
        string? state = null,
        string? reason = null,
        string? failureClass = null,
        string? failureKind = null,
        Exception? exception = null) =>
        DiagnosticsLogger.Log(
            source,
            Format(eventName, link, save ?? record, operationId, revisionId, generation ?? headGeneration, stage, attempt, outcome, error ?? exception)
                + Extra(("component", component), ("kind", kind), ("state", state), ("reason", reason), ("failure", failureClass ?? failureKind)));

    /// <summary>
    /// Identical to Log apart from the logger level, so any change to the parameter mapping must be
    /// made in both.
    /// </summary>
    internal static void Warn(
        string source,
        string eventName,
        ProjectSyncCloudLink? link = null,
        ProjectSyncNativeSaveRecord? save = null,
        Guid? operationId = null,
        Guid? revisionId = null,
        long? generation = null,
        string? stage = null,
        int? attempt = null,
        string? outcome = null,
        Exception? error = null,
        ProjectSyncNativeSaveRecord? record = null,
        long? headGeneration = null,
        string? component = null,
        string? kind = null,
        string? state = null,
        string? reason = null,
        string? failureClass = null,
        string? failureKind = null,
        Exception? exception = null) =>
        DiagnosticsLogger.Warn(
            source,
            Format(eventName, link, save ?? record, operationId, revisionId, generation ?? headGeneration, stage, attempt, outcome, error ?? exception)
                + Extra(("component", component), ("kind", kind), ("state", state), ("reason", reason), ("failure", failureClass ?? failureKind)));

    /// <summary>
    /// Throws for a blank event name. The output starts with "event=name", followed only by the
    /// fields that have values, always in this order: link fields, save fields, op, rev, gen,
    /// stage, attempt, outcome, error.
    /// </summary>
    internal static string Format(
        string eventName,
        ProjectSyncCloudLink? link,
        ProjectSyncNativeSaveRecord? save,
        Guid? operationId,
        Guid? revisionId,
        long? generation,
        string? stage,
        int? attempt,
        string? outcome,
        Exception? error)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);

        var text = new StringBuilder("event=")
            .Append(eventName);
        // With no explicit link, the save record's own link supplies the project, replica, binding
        // and baseline fields.
        ProjectSyncCloudLink? effectiveLink = link ?? save?.Link;
        if (effectiveLink is not null)
        {
            // Guids use the "N" format, 32 hex digits without hyphens. Numbers use the invariant
            // culture, so the message text does not vary with the machine's locale.
            Append(text, "project", effectiveLink.ProjectId.ToString("N"));
            Append(text, "replica", effectiveLink.ReplicaId.ToString("N"));
            Append(text, "binding", effectiveLink.BindingEpoch.ToString(CultureInfo.InvariantCulture));
            Append(text, "baseGen", effectiveLink.Baseline.HeadGeneration.ToString(CultureInfo.InvariantCulture));
        }
        if (save is not null)
        {
            Append(text, "save", save.OperationId.ToString("N"));
            // saveGen is the artifact's committed content version, which is distinct from the
            // baseline head generation logged as baseGen.
            Append(text, "saveGen", save.Artifact.CommittedContentVersion.ToString(CultureInfo.InvariantCulture));
            ProjectSyncJournalSaveOrder? order = save.SaveOrder;
            if (order is not null)
            {
                // saveSeq is written only when the record has a save order, so its absence in a
                // message means the order was null.
                Append(text, "saveSeq", order.Sequence.ToString(CultureInfo.InvariantCulture));
            }
            // The save state is written with its enum name via ToString.
            Append(text, "saveState", save.State.ToString());
        }
        if (operationId is Guid op)
        {
            Append(text, "op", op.ToString("N"));
        }
        if (revisionId is Guid rev)
        {
            Append(text, "rev", rev.ToString("N"));
        }
        if (generation is long gen)
        {
            Append(text, "gen", gen.ToString(CultureInfo.InvariantCulture));
        }
        if (stage is not null)
        {
            Append(text, "stage", stage);
        }
        if (attempt is int value)
        {
            Append(text, "attempt", value.ToString(CultureInfo.InvariantCulture));
        }
        if (outcome is not null)
        {
            Append(text, "outcome", outcome);
        }
        if (error is not null)
        {
            // Only the exception type is logged; exception text may
            // carry sensitive material.
            Append(text, "error", error.GetType().Name);
        }
        return text.ToString();
    }

    /// <summary>
    /// The free-form fields some callers add, in the same key=value form, after the fixed ones.
    /// </summary>
    private static string Extra(params (string Key, string? Value)[] fields)
    {
        var text = new StringBuilder();
        // Null values are skipped and the rest keep their argument order. When every value is null
        // this returns an empty string, leaving Format's text unchanged.
        foreach (var (key, value) in fields)
            if (value is not null) Append(text, key, value);
        return text.ToString();
    }

    /// <summary>
    /// Each pair is preceded by a single space, which keeps fields separated after the leading
    /// "event=" pair.
    /// </summary>
    private static void Append(StringBuilder text, string key, string value) =>
        text.Append(' ').Append(key).Append('=').Append(value);
}
