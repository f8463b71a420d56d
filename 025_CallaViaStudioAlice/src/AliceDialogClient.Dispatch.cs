using System.Text.Json;

namespace CallaVia.Studio.Alice;

public sealed partial class AliceDialogClient
{
    /// <summary>Routes one inbound text message by its "type" field; unknown types are ignored.</summary>
    private async Task DispatchAsync(byte[] buffer, int length, CancellationToken ct)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(buffer.AsMemory(0, length));
        }
        catch (JsonException ex)
        {
            // A malformed message is dropped; the connection stays up.
            _log?.Invoke("[Alice] malformed message: " + ex.Message);
            return;
        }
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            switch (GetString(root, "type"))
            {
                case "clockPong":
                    OnClockPong(root);
                    break;
                case "command":
                    // Awaited inside the receive loop, so a stop waits for the running command.
                    await HandleCommandAsync(
                        GetString(root, "reqId"),
                        GetString(root, "intent"),
                        root.TryGetProperty("slots", out var slots) ? slots : default,
                        GetInt64(root, "expiresAtServerUnixMs"),
                        ct).ConfigureAwait(false);
                    break;
                case "pairingCode":
                    PairingCodeReceived?.Invoke(
                        GetString(root, "code"),
                        DateTimeOffset.FromUnixTimeMilliseconds(GetInt64(root, "expiresAtUnixMs")));
                    break;
                case "pairingState":
                    PairingStateChanged?.Invoke((int)GetInt64(root, "count"), ReadDevices(root));
                    break;
                case "unbindDevicesResult":
                case "unbindDeviceResult":
                    // Completes the waiting unbind call with the server's count of removed bindings.
                    if (_pendingUnbindRequests.TryGetValue(GetString(root, "reqId"), out var pending))
                        pending.TrySetResult((int)GetInt64(root, "count"));
                    break;
            }
        }
    }

    private void OnClockPong(JsonElement root)
    {
        // The server stamped its clock between our send and this receipt, so serverNow - localNow
        // is at most serverUnixMs - clientUnixMs; the upper bound makes command deadlines fail early.
        var clientUnixMs = GetInt64(root, "clientUnixMs");
        var serverUnixMs = GetInt64(root, "serverUnixMs");
        if (clientUnixMs <= 0 || serverUnixMs <= 0) return;
        _serverClockOffsetUpperMs = serverUnixMs - clientUnixMs;
    }

    private static IReadOnlyList<AliceBoundDevice> ReadDevices(JsonElement root)
    {
        if (!root.TryGetProperty("devices", out var devices) || devices.ValueKind != JsonValueKind.Array)
            return [];
        var list = new List<AliceBoundDevice>();
        foreach (var device in devices.EnumerateArray())
        {
            if (device.ValueKind != JsonValueKind.Object) continue;
            list.Add(new AliceBoundDevice(
                GetString(device, "id"),
                GetString(device, "identifier"),
                DateTimeOffset.FromUnixTimeMilliseconds(GetInt64(device, "boundAtUnixMs"))));
        }
        return list;
    }

    private static long GetInt64(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var value)
            ? value
            : 0;
}
