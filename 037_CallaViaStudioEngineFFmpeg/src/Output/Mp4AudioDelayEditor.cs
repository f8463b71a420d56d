/*
 * Moves an MP4 audio track's start later by rewriting its edit list in place, leaving the sample
 * data untouched. Apply walks the top-level boxes of a seekable stream to the moov box, reads it
 * whole and hands it to RewriteMoov. RewriteMoov splits boxes into child byte arrays, replaces the
 * matching tracks' elst and tkhd and the mvhd duration, and reassembles the parents bottom-up
 * through Container and Box. Children are found again by array reference, so each rewritten child
 * must be put into the list Children produced before its parent is rebuilt.
 */
using System.Buffers.Binary;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal static class Mp4AudioDelayEditor
{
    /// <summary>
    /// Limits the moov box read into memory to 64 MiB, which also keeps the checked int cast of its
    /// size in range.
    /// </summary>
    private const int MaximumMoovBytes = 64 * 1024 * 1024;

    internal static void Apply(Stream stream, IReadOnlyList<Mp4AudioDelay> delays)
    {
        if (delays.Count == 0) return;
        stream.Position = 0;
        Span<byte> header = stackalloc byte[16];
        // Each turn reads one top-level box header at start and then seeks past the whole box.
        while (stream.Position < stream.Length)
        {
            long start = stream.Position;
            stream.ReadExactly(header[..8]);
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            int headerSize = 8;
            // A 32-bit size of 1 means a 64-bit size follows the type; the checked cast throws for
            // sizes above long.MaxValue.
            if (size == 1)
            {
                stream.ReadExactly(header[8..]);
                size = checked((long)BinaryPrimitives.ReadUInt64BigEndian(header[8..]));
                headerSize = 16;
            }
            // A size of 0 (box running to end of file) falls below headerSize and is rejected
            // here, as is any box running past the stream end.
            if (size < headerSize || size > stream.Length - start)
                throw new InvalidDataException("Invalid MP4 box size.");
            if (header[4..8].SequenceEqual("moov"u8))
            {
                // The rewritten moov may grow, so it must be the last box: growing it there shifts
                // no media data and leaves chunk offsets valid.
                if (headerSize != 8 || size > MaximumMoovBytes || start + size != stream.Length)
                    throw new InvalidDataException("Audio edit requires a bounded trailing MP4 moov box.");
                byte[] moov = new byte[checked((int)size)];
                stream.Position = start;
                stream.ReadExactly(moov);
                byte[] replacement = RewriteMoov(moov, delays);
                stream.Position = start;
                stream.Write(replacement);
                // Truncating matters when the replacement is shorter; otherwise bytes of the old
                // moov would remain after it.
                stream.SetLength(checked(start + replacement.Length));
                stream.Flush();
                return;
            }
            stream.Position = checked(start + size);
        }
        throw new InvalidDataException("MP4 moov box was not found.");
    }

    /// <summary>
    /// Each delay must match one trak by track ID, whose mdhd timescale equals the delay's
    /// SampleRate and whose single edit is the muxer's priming edit. The new version-1 elst holds
    /// an empty edit of leadingMovieTicks followed by the original edit, and the tkhd and mvhd
    /// durations grow to cover the lead. Any delay left unmatched throws.
    /// </summary>
    private static byte[] RewriteMoov(byte[] moov, IReadOnlyList<Mp4AudioDelay> delays)
    {
        List<byte[]> children = Children(moov);
        byte[] movieHeader = Require(children, "mvhd");
        // The timescale sits at 20 in version 0 and at 28 in version 1, after 32- or 64-bit
        // creation and modification times; the tkhd track ID and mdhd timescale use the same
        // offsets.
        uint timescale = ReadUInt(movieHeader, Version(movieHeader) == 0 ? 20 : 28);
        if (timescale == 0) throw new InvalidDataException("Invalid movie timescale.");
        long movieDuration = Duration(movieHeader, false);
        // ToDictionary throws on a duplicate TrackId; removing on match lets the final check find
        // unmatched delays, and a second trak reusing an ID is left as it is.
        Dictionary<int, Mp4AudioDelay> remaining = delays.ToDictionary(delay => delay.TrackId);
        for (int index = 0; index < children.Count; index++)
        {
            byte[] trak = children[index];
            if (!Is(trak, "trak")) continue;
            List<byte[]> trackBoxes = Children(trak);
            byte[] tkhd = Require(trackBoxes, "tkhd");
            int trackId = checked((int)ReadUInt(tkhd, Version(tkhd) == 0 ? 20 : 28));
            if (!remaining.Remove(trackId, out Mp4AudioDelay delay)) continue;
            byte[] mediaHeader = Require(Children(Require(trackBoxes, "mdia")), "mdhd");
            if (ReadUInt(mediaHeader, Version(mediaHeader) == 0 ? 20 : 28) != delay.SampleRate ||
                delay.DelaySamples <= 0)
                throw new InvalidDataException("Unexpected audio media timescale or delay.");
            // Converts samples to movie ticks in decimal and rounds halves away from zero; e.g.
            // 1024 samples at 48000 Hz with a movie timescale of 1000 gives 21.33, so 21 ticks.
            long leadingMovieTicks = (long)Math.Round((decimal)delay.DelaySamples * timescale /
                delay.SampleRate, MidpointRounding.AwayFromZero);
            byte[] edts = Require(trackBoxes, "edts");
            List<byte[]> editBoxes = Children(edts);
            byte[] editHeader = Require(editBoxes, "elst");
            int elstVersion = Version(editHeader);
            // Only a single-entry elst of exact length passes: 16 bytes of header, version and
            // count plus one 12-byte (version 0) or 20-byte (version 1) entry.
            if (ReadUInt(editHeader, 12) != 1 || editHeader.Length != (elstVersion == 0 ? 28 : 36))
                throw new InvalidDataException("Unexpected dense audio edit list.");
            // Offset 20 (v0) or 24 (v1) is the entry's media_time field and offset 16 its segment
            // duration, so originalDuration carries the priming start compared with InitialPadding
            // and originalMedia the segment length; the second entry written below puts them back
            // in entry order.
            long originalDuration = elstVersion == 0
                ? BinaryPrimitives.ReadInt32BigEndian(editHeader.AsSpan(20))
                : BinaryPrimitives.ReadInt64BigEndian(editHeader.AsSpan(24));
            long originalMedia = elstVersion == 0 ? ReadUInt(editHeader, 16) : ReadLong(editHeader, 16);
            uint originalRate = ReadUInt(editHeader, elstVersion == 0 ? 24 : 32);
            // 0x00010000 is a media rate of 1.0 in 16.16 fixed point.
            if (originalDuration != delay.InitialPadding || originalRate != 0x00010000)
                throw new InvalidDataException("AAC priming edit was not preserved by the muxer.");

            // Payload of 48 bytes: version 1 with zero flags, entry count 2, then two 20-byte
            // entries; Box adds the 8-byte header.
            var replacement = new byte[48];
            replacement[0] = 1;
            BinaryPrimitives.WriteUInt32BigEndian(replacement.AsSpan(4), 2);
            // A media time of -1 marks an empty edit, so the track presents nothing for
            // leadingMovieTicks before the original edit starts.
            WriteEntry(replacement.AsSpan(8, 20), leadingMovieTicks, -1);
            WriteEntry(replacement.AsSpan(28, 20), originalMedia, originalDuration);
            // Order matters: elst into editBoxes, then a new edts into trackBoxes, then the new
            // trak into children.
            Replace(editBoxes, editHeader, Box("elst", replacement));
            Replace(trackBoxes, edts, Container("edts", editBoxes));
            long trackDuration = checked(Duration(tkhd, true) + leadingMovieTicks);
            Replace(trackBoxes, tkhd, WithDuration(tkhd, true, trackDuration));
            movieDuration = Math.Max(movieDuration, trackDuration);
            children[index] = Container("trak", trackBoxes);
        }
        if (remaining.Count != 0) throw new InvalidDataException("Delayed audio track was not found in MP4.");
        Replace(children, movieHeader, WithDuration(movieHeader, false, movieDuration));
        return Container("moov", children);
    }

    private static void WriteEntry(Span<byte> entry, long duration, long mediaTime)
    {
        BinaryPrimitives.WriteInt64BigEndian(entry, duration);
        BinaryPrimitives.WriteInt64BigEndian(entry[8..], mediaTime);
        BinaryPrimitives.WriteUInt32BigEndian(entry[16..], 0x00010000);
    }

    /// <summary>
    /// Copies each child of the payload after the 8-byte header; only 32-bit sizes are read, so a
    /// child sized 1 or 0 throws.
    /// </summary>
    private static List<byte[]> Children(byte[] container)
    {
        var result = new List<byte[]>();
        int offset = 8;
        while (offset < container.Length)
        {
            if (container.Length - offset < 8) throw new InvalidDataException("Truncated MP4 child box.");
            int size = checked((int)ReadUInt(container, offset));
            if (size < 8 || size > container.Length - offset) throw new InvalidDataException("Invalid MP4 child box.");
            result.Add(container.AsSpan(offset, size).ToArray());
            offset += size;
        }
        return result;
    }

    private static bool Is(byte[] box, string type) => box.Length >= 8 && System.Text.Encoding.ASCII.GetString(box, 4, 4) == type;
    /// <summary>
    /// SingleOrDefault throws InvalidOperationException when two children share the type; the null
    /// case becomes a missing-box error.
    /// </summary>
    private static byte[] Require(List<byte[]> children, string type) =>
        children.SingleOrDefault(box => Is(box, type)) ?? throw new InvalidDataException("Missing MP4 " + type + " box.");
    /// <summary>
    /// byte[] compares by reference, so original must be the very array held in children.
    /// </summary>
    private static void Replace(List<byte[]> children, byte[] original, byte[] replacement) =>
        children[children.IndexOf(original)] = replacement;

    private static byte[] Container(string type, List<byte[]> children)
    {
        using var stream = new MemoryStream();
        foreach (byte[] child in children) stream.Write(child);
        return Box(type, stream.ToArray());
    }

    private static byte[] Box(string type, byte[] payload)
    {
        var result = new byte[checked(payload.Length + 8)];
        BinaryPrimitives.WriteUInt32BigEndian(result, checked((uint)result.Length));
        System.Text.Encoding.ASCII.GetBytes(type, result.AsSpan(4, 4));
        payload.CopyTo(result, 8);
        return result;
    }

    /// <summary>
    /// The version byte follows the 8-byte header; only versions 0 and 1 are read.
    /// </summary>
    private static int Version(byte[] box)
    {
        if (box.Length < 12 || box[8] > 1) throw new InvalidDataException("Unsupported MP4 header version.");
        return box[8];
    }

    private static uint ReadUInt(byte[] box, int offset) => BinaryPrimitives.ReadUInt32BigEndian(box.AsSpan(offset, 4));
    private static long ReadLong(byte[] box, int offset) => checked((long)BinaryPrimitives.ReadUInt64BigEndian(box.AsSpan(offset, 8)));
    /// <summary>
    /// The duration follows the timescale in mvhd and the track ID plus a reserved word in tkhd,
    /// hence the 24/28 and 32/36 offsets.
    /// </summary>
    private static long Duration(byte[] box, bool track)
    {
        if (Version(box) != 0) return ReadLong(box, track ? 36 : 32);
        return ReadUInt(box, track ? 28 : 24);
    }

    /// <summary>
    /// A version 0 box whose new duration exceeds 32 bits is widened to version 1: creation and
    /// modification times become 64-bit, the fields up to the duration move 8 bytes later and the
    /// tail after it 12 bytes later, so the box grows by 12. In mvhd the timescale moves from 20 to
    /// 28 and the duration from 24 to 32.
    /// </summary>
    private static byte[] WithDuration(byte[] box, bool track, long duration)
    {
        if (Version(box) == 0 && duration > uint.MaxValue)
        {
            var extended = new byte[checked(box.Length + 12)];
            box.AsSpan(0, 12).CopyTo(extended);
            BinaryPrimitives.WriteUInt32BigEndian(extended, checked((uint)extended.Length));
            extended[8] = 1;
            BinaryPrimitives.WriteUInt64BigEndian(extended.AsSpan(12), ReadUInt(box, 12));
            BinaryPrimitives.WriteUInt64BigEndian(extended.AsSpan(20), ReadUInt(box, 16));
            int durationOffset = track ? 28 : 24;
            box.AsSpan(20, durationOffset - 20).CopyTo(extended.AsSpan(28));
            box.AsSpan(durationOffset + 4).CopyTo(extended.AsSpan(durationOffset + 16));
            box = extended;
        }
        if (Version(box) == 0)
            BinaryPrimitives.WriteUInt32BigEndian(box.AsSpan(track ? 28 : 24, 4), checked((uint)duration));
        else
            BinaryPrimitives.WriteUInt64BigEndian(box.AsSpan(track ? 36 : 32, 8), checked((ulong)duration));
        return box;
    }
}
