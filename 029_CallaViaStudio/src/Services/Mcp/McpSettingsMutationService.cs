/*
 * Runs each settings change as one UI-thread operation and keeps a receipt per idempotency key.
 * Apply first validates the key and configuration token and parses the request. It then checks the
 * SHA-256 fingerprint of the serialized request against stored receipts, and refuses the call if
 * an operation is already in progress or the receipt budget is spent. Next it compares the token
 * with freshly captured state, applies the change natively, maps the native outcome to an error
 * code and stores the receipt. Requests rejected before native apply get no receipt, so the same
 * key can be retried. GetReceipt reads the stored results, and GetState captures current settings.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;
using CallaVia.Studio.Core.Settings;
using CallaVia.Studio.Mcp;

namespace CallaVia.Studio.Services.Mcp;

/// <summary>
/// UI-thread authority for one complete settings operation. Request admission,
/// currency validation, idempotency, parsing and native application are atomic.
/// </summary>
internal sealed class McpSettingsMutationService<TState, TChange>
    where TState : class, IStudioSettingsSnapshot
{
    /// <summary>
    /// Pairs the request fingerprint with the stored result, so reuse of a key can be checked
    /// against the exact request.
    /// </summary>
    private readonly record struct Receipt(string Fingerprint, McpStudioSettingsOperation<TState> Result);

    private readonly Func<INativeStudioSettings<TState, TChange>> _getSettings;
    private readonly Func<McpStudioSettingsRequest, TChange> _parse;
    /// <summary>
    /// Nothing in this class removes entries, so the capacity limits how many receipts are ever
    /// stored.
    /// </summary>
    private readonly Dictionary<string, Receipt> _receipts = new(StringComparer.Ordinal);
    private readonly int _receiptCapacity;
    private readonly int _receiptByteCapacity;
    private readonly int _maximumReceiptBytes;
    /// <summary>
    /// Running total of the MeasureReceipt estimates for stored receipts.
    /// </summary>
    private int _receiptBytes;
    /// <summary>
    /// Every call runs on the UI thread, so this can only be true when Apply is re-entered while
    /// native apply is running; that nested call is rejected as busy.
    /// </summary>
    private bool _inProgress;

    internal McpSettingsMutationService(
        Func<INativeStudioSettings<TState, TChange>> getSettings,
        Func<McpStudioSettingsRequest, TChange> parse,
        int receiptCapacity = 1024,
        int receiptByteCapacity = 16 * 1024 * 1024,
        int maximumReceiptBytes = 16 * 1024)
    {
        _getSettings = getSettings ?? throw new ArgumentNullException(nameof(getSettings));
        _parse = parse ?? throw new ArgumentNullException(nameof(parse));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(receiptCapacity);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumReceiptBytes, 4096);
        // Requiring the byte capacity to be at least the per-receipt maximum leaves room for one
        // full-size receipt. With the defaults, admission stops once the total exceeds 16,777,216
        // − 16,384 = 16,760,832 bytes.
        ArgumentOutOfRangeException.ThrowIfLessThan(receiptByteCapacity, maximumReceiptBytes);
        _receiptCapacity = receiptCapacity;
        _receiptByteCapacity = receiptByteCapacity;
        _maximumReceiptBytes = maximumReceiptBytes;
    }

    internal TState GetState()
    {
        Dispatcher.UIThread.VerifyAccess();
        // The settings provider is called on every use, so the state comes from the current native
        // settings object.
        return _getSettings().Capture();
    }

    internal McpStudioSettingsOperation<TState>? GetReceipt(string idempotencyKey)
    {
        Dispatcher.UIThread.VerifyAccess();
        // An invalid key throws here, while a valid key with no receipt returns null.
        if (!McpStudioSettingsRequest.IsValidOperationKey(idempotencyKey))
            throw new ArgumentException("Use an admitted operation key.", nameof(idempotencyKey));
        return _receipts.TryGetValue(idempotencyKey, out Receipt receipt) ? receipt.Result : null;
    }

    internal McpStudioSettingsOperation<TState> Apply(
        McpStudioSettingsRequest request, CancellationToken cancellationToken)
    {
        Dispatcher.UIThread.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(request);
        if (!McpStudioSettingsRequest.IsValidOperationKey(request.IdempotencyKey))
        {
            // Rejections carry an empty key and are not stored.
            return Reject("SETTINGS_OPERATION_KEY", "Use 1..128 ASCII letters, digits, hyphens or underscores.");
        }
        if (request.ExpectedConfigurationToken is not { Length: > 0 and <= 128 })
        {
            return Reject(
                "SETTINGS_CONFIGURATION_TOKEN",
                "Read studio_settings_get and use its current configurationToken.");
        }

        TChange change;
        // Only argument and JSON errors become a rejection; any other exception from the parser
        // propagates. Parsing runs before the receipt lookup, so a replayed request must still
        // parse.
        try { change = _parse(request); }
        catch (Exception ex) when (ex is ArgumentException or JsonException)
        {
            return Reject(
                "INVALID_SETTINGS_VALUE",
                "Read studio_settings_get_schema and supply the exact field, JSON type and allowed value.");
        }

        // The hash covers the whole serialized request, so reusing a key with any different field
        // or token produces a conflict instead of a replay.
        string fingerprint = Convert.ToHexStringLower(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request)));
        if (_receipts.TryGetValue(request.IdempotencyKey, out Receipt receipt))
        {
            if (receipt.Fingerprint != fingerprint)
            {
                return Reject(
                    "SETTINGS_IDEMPOTENCY_CONFLICT",
                    "Use the same exact request with an admitted operation key; use a new key for a different request.");
            }
            // The replay returns a copy marked Replayed; the stored receipt is left as it was.
            return receipt.Result with { Replayed = true };
        }
        // The receipt lookup comes before this check, so exact replays still succeed while another
        // operation is in progress.
        if (_inProgress)
        {
            return Reject(
                "SETTINGS_BUSY",
                "Wait for the currently admitted settings operation and inspect its receipt.");
        }
        // Either limit stops admission: the receipt count, or a byte total with no room left for
        // one more maximum-size receipt.
        if (_receipts.Count >= _receiptCapacity ||
            _receiptBytes > _receiptByteCapacity - _maximumReceiptBytes)
        {
            return Reject(
                "SETTINGS_RECEIPT_CAPACITY",
                "The settings operation receipt capacity has been reached. Existing receipts remain readable; do not assume an unadmitted change was applied.");
        }

        INativeStudioSettings<TState, TChange> settings = _getSettings();
        TState current = settings.Capture();
        // The mismatch rejection includes the captured state so the caller can retry against the
        // current token.
        if (request.ExpectedConfigurationToken != current.ConfigurationToken)
        {
            return Reject(
                "SETTINGS_CONFIGURATION_CONFLICT",
                "Read studio_settings_get and validate your intended change against its current configurationToken.",
                current);
        }

        // This is the last cancellation point; once the flag is set, the operation runs to a
        // stored receipt.
        cancellationToken.ThrowIfCancellationRequested();
        _inProgress = true;
        McpStudioSettingsOperation<TState> result;
        try
        {
            SettingsApplyOutcome<TState> outcome = settings.Apply(change);
            // The native Outcome is checked first. Only outcomes that are not rolledBack,
            // uncertain or rejected fall through to the persistence state and observer checks. The
            // error stays null only when persistence is not notConfigured, failed or unknown and
            // every UI observer was notified.
            McpStudioSettingsError? error = outcome.Outcome switch
            {
                "rolledBack" => Error(
                    "SETTINGS_RUNTIME_FAILED",
                    "Native apply failed and restored its previous state. Inspect current settings before a new operation."),
                "uncertain" => Error(
                    "SETTINGS_RUNTIME_UNCERTAIN",
                    "Native apply/rollback did not establish a known complete state. Inspect this receipt and current UI; do not replay under a new key."),
                "rejected" when outcome.DiagnosticCode == "native_settings_busy" => Error(
                    "SETTINGS_BUSY",
                    "A native preference callback is already committing. Read its outcome and current state before proposing another operation."),
                "rejected" => Error(
                    "SETTINGS_VALUE_NOT_APPLICABLE",
                    "The native host rejected this value before changing settings. Read the section schema and host state before proposing another operation."),
                _ => outcome.PersistenceState switch
                {
                    "notConfigured" => Error(
                        "SETTINGS_PERSISTENCE_NOT_CONFIGURED",
                        "The preference was applied, but this host has no attached settings store. A durable save is not confirmed."),
                    "failed" => Error(
                        "SETTINGS_PERSISTENCE_FAILED",
                        "The preference was applied, but durable save failed. Resolve native settings persistence and read current state before proposing another operation."),
                    "unknown" => Error(
                        "SETTINGS_PERSISTENCE_UNCERTAIN",
                        "The preference was applied; the durable save outcome is unknown. Inspect this receipt and native persistence before another operation."),
                    _ when !outcome.UiObserversNotified => Error(
                        "SETTINGS_UI_REFRESH_FAILED",
                        "Native settings were applied and saved, but one UI observer failed. Inspect current UI and settings."),
                    _ => null
                }
            };
            // For an uncertain outcome, Applied and Changed are null because neither is known.
            // Otherwise Applied is true only for "applied".
            result = new McpStudioSettingsOperation<TState>(
                request.IdempotencyKey,
                request.FieldId,
                outcome.Outcome,
                outcome.Outcome == "uncertain" ? null : outcome.Outcome == "applied",
                outcome.Outcome == "uncertain" ? null : outcome.Changed,
                Replayed: false,
                outcome.PersistenceState,
                outcome.UiObserversNotified,
                outcome.State,
                error,
                outcome.DiagnosticCode,
                outcome.PersistenceFailure);
        }
        catch (Exception)
        {
            // Any exception from native apply or from building the result still produces a stored
            // uncertain receipt, so a replay under the same key reports it instead of trying
            // again.
            result = new McpStudioSettingsOperation<TState>(
                request.IdempotencyKey,
                request.FieldId,
                "uncertain",
                null,
                null,
                false,
                "unknown",
                false,
                TryCapture(settings),
                Error(
                    "SETTINGS_OPERATION_UNCERTAIN",
                    "An admitted native operation failed without a complete outcome. Read its receipt and current state; do not automatically replay under a new key."),
                null,
                null);
        }
        finally { _inProgress = false; }

        // If the receipt is too large, its state is dropped and the receipt is measured again, so
        // the byte total records the size actually kept.
        int measuredBytes = MeasureReceipt(result);
        if (measuredBytes > _maximumReceiptBytes)
        {
            result = result with
            {
                State = null,
                Error = Error(
                    "SETTINGS_RECEIPT_STATE_OMITTED",
                    "The native outcome is retained, but its state exceeded the receipt budget. Read current state separately; do not repeat under a new key.")
            };
            measuredBytes = MeasureReceipt(result);
        }
        // The key cannot already be present: the lookup above missed, and a nested call during
        // apply was rejected as busy without storing anything.
        _receipts.Add(request.IdempotencyKey, new Receipt(fingerprint, result));
        _receiptBytes += measuredBytes;
        return result;
    }

    private static TState? TryCapture(INativeStudioSettings<TState, TChange> settings)
    {
        try { return settings.Capture(); }
        catch (Exception) { return null; }
    }

    private static McpStudioSettingsError Error(string code, string hint) =>
        new(code, Retryable: false, hint);

    /// <summary>
    /// Builds a result that is never stored, so no receipt is linked to the rejected key.
    /// </summary>
    private static McpStudioSettingsOperation<TState> Reject(
        string code, string hint, TState? state = null) =>
        new("", "", "rejected", false, false, false, "notAttempted", false, state, Error(code, hint), null, null);

    private static int MeasureReceipt(McpStudioSettingsOperation<TState> result)
    {
        int jsonBytes = JsonSerializer.Serialize(result).Length;
        // Estimates two bytes per JSON character plus a fixed 512. For example, 3,000 characters
        // gives 512 + 6,000 = 6,512. `checked` turns an int overflow into an OverflowException.
        return checked(128 * 4 + jsonBytes * 2);
    }
}
