/*
 * Exports audio diagnostics snapshots as a zip archive written to a caller-supplied stream, with
 * the work run on the thread pool. A JSON entry holds fixed descriptive fields plus every snapshot
 * under "drivers". A CSV entry then flattens each snapshot's history into one row per frame
 * source. The archive is complete only once the lambda finishes and disposes it.
 */
using System.IO.Compression;
using System.Globalization;
using System.Text;
using System.Text.Json;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Services;

internal static class AudioDiagnosticsExport
{
    internal static Task WriteAsync(
        Stream destination,
        IReadOnlyList<AudioDiagnosticsSnapshot> snapshots,
        CancellationToken cancellationToken)
        => Task.Run(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // leaveOpen is true, so disposing the archive writes the zip directory but leaves the
            // caller's stream open.
            using var archive = new ZipArchive(destination, ZipArchiveMode.Create, true);
            // This block must close before the CSV entry is opened, because a ZipArchive in Create
            // mode allows only one entry to be open for writing at a time.
            await using (var metadata = archive.CreateEntry("diagnostics.json").Open())
            await using (var writer = new Utf8JsonWriter(metadata, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                writer.WriteString("schemaVersion", "audio-live-diagnostics-v1");
                writer.WriteString("scope", "bounded sampled history");
                writer.WriteString("hardwareQualification", "not-performed");
                writer.WriteString("deviceEvents", "not-captured");
                writer.WritePropertyName("drivers");
                JsonSerializer.Serialize(writer, snapshots.ToArray(), AudioDiagnosticsJsonContext.Default.AudioDiagnosticsSnapshotArray);
                writer.WriteEndObject();
                await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            await using var clocks = archive.CreateEntry("clocks.csv").Open();
            await using var csv = new StreamWriter(clocks, new UTF8Encoding(false));
            // The column order here must match the interpolated row built below.
            await csv.WriteLineAsync("driver,loop_generation,observation_ns,item,packet_observed_ns,packet_generation,sequence,status,authority,fallback,placement,first_sample_ns,device_frames,packet_qpc_100ns,clock_status,clock_position,clock_frequency,servo_ppm").ConfigureAwait(false);
            foreach (var snapshot in snapshots)
            foreach (var frame in snapshot.History)
            {
                // Cancellation is checked once per history frame, not per source row.
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var source in frame.Sources)
                {
                    var packet = source.PacketTiming;
                    // Invariant culture keeps numbers culture-neutral, for example 1.5 rather than
                    // 1,5. When PacketTiming is null, every packet column interpolates as an empty
                    // field.
                    var line = string.Create(
                        CultureInfo.InvariantCulture,
                        $"{snapshot.DriverId},{frame.LoopGeneration},{frame.CapturedAtNs},{source.SceneItemId},{source.LastPacketObservedAtNs},{packet?.Generation},{packet?.PacketSequence},{packet?.Status},{packet?.Authority},{source.FallbackReason},{source.PlacementMode},{packet?.FirstSampleTimestampNs},{packet?.DevicePositionFrames},{packet?.PacketQpcPosition100Ns},{packet?.Clock.Status},{packet?.Clock.PositionUnits},{packet?.Clock.FrequencyUnitsPerSecond},{source.ServoCorrectionPpm}");
                    await csv.WriteLineAsync(line).ConfigureAwait(false);
                }
            }
        }, cancellationToken);
}
