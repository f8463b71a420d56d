/*
 * Serializes a loudness reading into a flat JSON object of nine fields, and writes null in place
 * of any NaN or infinite measurement. Reading this JSON back is refused.
 */
#pragma warning disable CA1001, CA1031, CA1812, IDE0032
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Domain;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Exports the loudness contract without implying unavailable measurements are zero.
/// </summary>
internal sealed class AudioDiagnosticsLoudnessConverter : JsonConverter<LoudnessReading>
{
    /// <summary>
    /// Any attempt to deserialize throws, so options that include this converter can only write
    /// LoudnessReading values.
    /// </summary>
    public override LoudnessReading Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => throw new NotSupportedException("Audio diagnostics JSON is an export-only format.");

    public override void Write(Utf8JsonWriter writer, LoudnessReading value, JsonSerializerOptions options)
    {
        // Field names come from nameof and go straight to the writer, so they match the C# member
        // names exactly and ignore any naming policy in options. For example, MomentaryLufs stays
        // MomentaryLufs.
        writer.WriteStartObject();
        WriteNumber(writer, nameof(LoudnessReading.MomentaryLufs), value.MomentaryLufs);
        WriteNumber(writer, nameof(LoudnessReading.ShortTermLufs), value.ShortTermLufs);
        WriteNumber(writer, nameof(LoudnessReading.IntegratedLufs), value.IntegratedLufs);
        WriteNumber(writer, nameof(LoudnessReading.LoudnessRangeLu), value.LoudnessRangeLu);
        WriteNumber(writer, nameof(LoudnessReading.TruePeakDbtp), value.TruePeakDbtp);
        WriteNumber(writer, nameof(LoudnessReading.SamplePeakDbfs), value.SamplePeakDbfs);
        WriteNumber(writer, nameof(LoudnessReading.MeasuredSeconds), value.MeasuredSeconds);
        WriteNumber(writer, nameof(LoudnessReading.MaxMomentaryLufs), value.MaxMomentaryLufs);
        WriteNumber(writer, nameof(LoudnessReading.MaxShortTermLufs), value.MaxShortTermLufs);
        writer.WriteEndObject();
    }

    private static void WriteNumber(Utf8JsonWriter writer, string name, double value)
    {
        // double.IsFinite is false for NaN and both infinities, which Utf8JsonWriter cannot emit
        // as JSON numbers. An IntegratedLufs of NaN exports as null, while -23.0 exports as -23.
        if (double.IsFinite(value)) writer.WriteNumber(name, value);
        else writer.WriteNull(name);
    }
}

#pragma warning restore CA1001, CA1031, CA1812, IDE0032
