/*
 * Runs a separate broker process that drives at most one Stream Deck device, with one JSON request
 * or message per line on standard input and output. Run first starts a background thread that ends
 * the process once the parent process given by the PID argument is gone. It then reads requests,
 * dispatches each through HandleRequest and writes one reply for every line that parses; key and
 * connection events from the open device are written as extra messages on the same stdout.
 * WriteMessage writes under OutputLock so concurrent writers cannot interleave lines. Whatever
 * device is still open when Run exits is unsubscribed and disposed.
 */
using System.Diagnostics;
using System.Text.Json;

namespace CallaVia.Studio.Services.StreamDeck;

/// <summary>
/// Hosts one Stream Deck device outside the GUI process and relays requests and input over standard streams.
/// The broker owns one device exclusively and reports only observed input.
/// </summary>
internal static class StreamDeckBrokerServer
{
    /// <summary>
    /// IsRequested looks for this exact argument with an ordinal, case-sensitive match, so a
    /// variant such as "--streamdeck-broker=1" does not count.
    /// </summary>
    internal const string BrokerArgument = "--streamdeck-broker";
    /// <summary>
    /// Must be followed by a positive integer PID, otherwise ParseParentProcessId throws and Run
    /// fails before reading any input.
    /// </summary>
    internal const string ParentPidArgument = "--streamdeck-parent-pid";
    /// <summary>
    /// Guards whole-line writes to stdout, shared by request replies and device event handlers.
    /// </summary>
    private static readonly Lock OutputLock = new();

    internal static bool IsRequested(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        return arguments.Contains(BrokerArgument, StringComparer.Ordinal);
    }

    internal static int Run(string[] arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // A missing or invalid PID throws here, before the monitor thread starts or any request is
        // read.
        StartParentMonitor(ParseParentProcessId(arguments));

        InProcessStreamDeckDeviceProvider provider = new();
        IStreamDeckDevice? device = null;
        bool shutdownRequested = false;

        try
        {
            while (!shutdownRequested)
            {
                string? line = Console.In.ReadLine();
                // End of input means the parent closed the pipe, which ends the loop normally; the
                // finally block still releases the device.
                if (line is null)
                {
                    return 0;
                }

                StreamDeckBrokerRequest request;
                try
                {
                    // A literal "null" line deserializes to null and is turned into an exception,
                    // so it is rejected like malformed JSON.
                    request = JsonSerializer.Deserialize<StreamDeckBrokerRequest>(
                        line,
                        StreamDeckBrokerJson.Options)
                        ?? throw new InvalidDataException("Пустой broker request.");
                }
                catch (Exception ex)
                {
                    // Rejected lines get no reply on stdout because there is no parsed Id to
                    // answer; only stderr records them.
                    Console.Error.WriteLine($"Stream Deck broker rejected request: {ex}");
                    continue;
                }

                try
                {
                    // device and shutdownRequested are passed by ref so that open, close and
                    // shutdown change the loop state in place.
                    WriteMessage(HandleRequest(provider, ref device, request, ref shutdownRequested));
                }
                catch (Exception ex)
                {
                    // Any handler exception becomes a failure reply that carries the request Id,
                    // and the loop keeps running.
                    WriteMessage(CreateFailure(request.Id, ex));
                }
            }

            // Reached after a shutdown request, whose success reply was written before the loop
            // condition was checked again.
            return 0;
        }
        finally
        {
            // Covers every exit path, including an exception thrown by the console read; close and
            // shutdown have already set device to null.
            if (device is not null)
            {
                Unsubscribe(device);
                device.Dispose();
            }
        }
    }

    private static StreamDeckBrokerMessage HandleRequest(
        InProcessStreamDeckDeviceProvider provider,
        ref IStreamDeckDevice? device,
        StreamDeckBrokerRequest request,
        ref bool shutdownRequested)
    {
        switch (request.Operation)
        {
            case "enumerate":
                // Enumeration does not depend on whether a device is open.
                return Success(request.Id, devices: [.. provider.Enumerate()]);

            case "open":
                // Only one device is allowed per broker, so a second open produces a
                // broker.failure reply instead of replacing the first device.
                if (device is not null)
                {
                    throw new InvalidOperationException("Stream Deck уже открыт broker-процессом.");
                }

                StreamDeckDeviceInfo info = request.Device
                    ?? throw new InvalidDataException("В open request отсутствует устройство.");
                // device is assigned before subscribing, so a later exception still leaves it for
                // the finally block in Run to dispose.
                device = provider.Open(info);
                Subscribe(device);
                return Success(
                    request.Id,
                    device: device.Info,
                    serialNumber: device.SerialNumber,
                    firmwareVersion: device.FirmwareVersion);

            case "set-brightness":
                // The checked cast throws OverflowException when Value does not fit in a byte
                // (0–255), and the failure is reported as broker.failure.
                RequireDevice(device).SetBrightness(checked((byte)request.Value));
                return Success(request.Id);

            case "set-key-bitmap":
                // Payload is base64 text. Invalid base64 throws FormatException, which is reported
                // as broker.failure.
                byte[] png = Convert.FromBase64String(
                    request.Payload ?? throw new InvalidDataException("В bitmap request отсутствует payload."));
                RequireDevice(device).SetKeyBitmap(request.KeyIndex, png);
                return Success(request.Id);

            case "clear-keys":
                RequireDevice(device).ClearKeys();
                return Success(request.Id);

            case "close":
                // Closing when nothing is open does nothing and still succeeds.
                CloseDevice(ref device);
                return Success(request.Id);

            case "shutdown":
                CloseDevice(ref device);
                // The device is closed first. Run writes this reply, then the loop condition ends
                // the loop.
                shutdownRequested = true;
                return Success(request.Id);

            default:
                // An unknown or differently cased operation name produces a broker.failure reply.
                throw new InvalidDataException(
                    $"Неизвестная broker operation '{request.Operation}'.");
        }
    }

    private static IStreamDeckDevice RequireDevice(IStreamDeckDevice? device) =>
        device ?? throw new InvalidOperationException("Stream Deck не открыт.");

    private static void CloseDevice(ref IStreamDeckDevice? device)
    {
        // The caller's reference is cleared before disposing, so the finally block in Run cannot
        // dispose the same device a second time if Dispose throws.
        IStreamDeckDevice? currentDevice = device;
        device = null;
        if (currentDevice is null)
        {
            return;
        }

        Unsubscribe(currentDevice);
        currentDevice.Dispose();
    }

    /// <summary>
    /// The handlers are static methods, so Unsubscribe with the same method groups removes exactly
    /// these subscriptions.
    /// </summary>
    private static void Subscribe(IStreamDeckDevice device)
    {
        device.KeyStateChanged += OnKeyStateChanged;
        device.ConnectionStateChanged += OnConnectionStateChanged;
    }

    private static void Unsubscribe(IStreamDeckDevice device)
    {
        device.KeyStateChanged -= OnKeyStateChanged;
        device.ConnectionStateChanged -= OnConnectionStateChanged;
    }

    /// <summary>
    /// Event messages set Kind and leave Id unset, while replies from Success and CreateFailure set
    /// Id and leave Kind unset.
    /// </summary>
    private static void OnKeyStateChanged(object? sender, StreamDeckKeyStateChangedEventArgs eventArgs) =>
        WriteMessage(new StreamDeckBrokerMessage
        {
            Kind = "key",
            Success = true,
            KeyIndex = eventArgs.KeyIndex,
            State = eventArgs.IsPressed
        });

    private static void OnConnectionStateChanged(object? sender, bool connected) =>
        WriteMessage(new StreamDeckBrokerMessage
        {
            Kind = "connection",
            Success = true,
            State = connected
        });

    private static StreamDeckBrokerMessage Success(
        int id,
        List<StreamDeckDeviceInfo>? devices = null,
        StreamDeckDeviceInfo? device = null,
        string? serialNumber = null,
        string? firmwareVersion = null) =>
        new StreamDeckBrokerMessage
        {
            Id = id,
            Success = true,
            Devices = devices,
            Device = device,
            SerialNumber = serialNumber,
            FirmwareVersion = firmwareVersion
        };

    private static StreamDeckBrokerMessage CreateFailure(int id, Exception exception)
    {
        // The first matching arm wins, so the two device exceptions are tested before the broader
        // IOException.
        string errorCode = exception switch
        {
            StreamDeckDeviceBusyException => "device.busy",
            StreamDeckDeviceOpenException => "device.open",
            IOException => "device.io",
            _ => "broker.failure"
        };
        // The full exception, including the stack trace, goes to stderr; the reply carries only
        // the code and Message.
        Console.Error.WriteLine($"Stream Deck broker operation failed ({errorCode}): {exception}");
        return new StreamDeckBrokerMessage
        {
            Id = id,
            Success = false,
            ErrorCode = errorCode,
            ErrorMessage = exception.Message
        };
    }

    private static void WriteMessage(StreamDeckBrokerMessage message)
    {
        // Serializing before taking the lock keeps the lock held only for the write itself.
        string payload = JsonSerializer.Serialize(message, StreamDeckBrokerJson.Options);
        using Lock.Scope scope = OutputLock.EnterScope();
        Console.Out.WriteLine(payload);
        // Flushing after each line lets the reading process see every message immediately.
        Console.Out.Flush();
    }

    private static int ParseParentProcessId(IReadOnlyList<string> arguments)
    {
        // The loop stops one short of the end so the flag always has a following value. Bad values
        // are skipped and the search continues: for "--streamdeck-parent-pid abc
        // --streamdeck-parent-pid 42" the result is 42.
        for (int index = 0; index < arguments.Count - 1; index++)
        {
            if (arguments[index] == ParentPidArgument &&
                int.TryParse(arguments[index + 1], out int parentProcessId) &&
                parentProcessId > 0)
            {
                return parentProcessId;
            }
        }

        throw new ArgumentException("Broker запущен без parent PID.", nameof(arguments));
    }

    private static void StartParentMonitor(int parentProcessId)
    {
        Thread monitorThread = new(() =>
        {
            // GetProcessById throws if the PID is already gone, and that case also leads to the
            // exit below.
            try
            {
                using Process parent = Process.GetProcessById(parentProcessId);
                parent.WaitForExit();
            }
            catch (Exception)
            {
                // An exited parent is the expected shutdown signal.
            }

            // Ends the broker even while the main thread is blocked in ReadLine.
            Environment.Exit(0);
        })
        {
            // A background thread does not keep the process alive after Run returns.
            IsBackground = true,
            Name = "StreamDeck Broker Parent Monitor"
        };
        monitorThread.Start();
    }
}
