using System.Buffers.Binary;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Чтение/запись WAV дубляжа. Запись — mono float32 (WAVE_FORMAT_IEEE_FLOAT,
/// tag=3) с фиксированным 44-байтовым заголовком. Чтение декодирует PCM int16 или
/// 32-битный float; многоканальный сигнал усредняется в mono.
/// </summary>
internal static class DubMonoFloatWav
{
    /// <summary>
    /// The header is 12 bytes of RIFF/WAVE, 24 bytes of fmt and 8 bytes of data header.
    /// </summary>
    private const int HeaderBytes = 44; // RIFF(12) + fmt (24) + data header (8)

    /// <summary>Полная запись mono float32 WAV по сэмплам.</summary>
    public static void Write(string path, ReadOnlySpan<float> samples, int sampleRate)
    {
        using var fs = File.Create(path);
        WriteHeader(fs, samples.Length, sampleRate);
        // Порциями по 4096 сэмплов через один буфер на стеке.
        Span<byte> bytes = stackalloc byte[4096 * 4];
        int pos = 0;
        while (pos < samples.Length)
        {
            int n = Math.Min(4096, samples.Length - pos);
            for (int i = 0; i < n; i++)
                BinaryPrimitives.WriteSingleLittleEndian(bytes[(i * 4)..], samples[pos + i]);
            fs.Write(bytes[..(n * 4)]);
            pos += n;
        }
    }

    /// <summary>Чтение WAV → (сэмплы, частота). Поддерживает PCM int16 и
    /// 32-битный float; многоканальный — усреднение в mono.</summary>
    public static (float[] Samples, int SampleRate) Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 12 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF"
            || System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
            throw new InvalidOperationException($"WAV имеет неверный RIFF/WAVE-заголовок: {path}");

        int channels = 1;
        // These defaults apply only when the file has no usable fmt chunk.
        int sampleRate = 44100;
        int bitsPerSample = 32;
        int dataStart = -1;
        int dataLength = 0;

        // Ищем fmt и data по всем чанкам — data не обязан идти сразу после fmt.
        // Размер чанка читается как uint в long; усечённый чанк обрезается по концу файла.
        int p = 12;
        while (p + 8 <= bytes.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(bytes, p, 4);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(p + 4, 4));
            int dataStartOfChunk = p + 8;
            // The size is a uint widened to long, so it is never negative. A chunk claiming more
            // bytes than the file holds is clamped to end at the end of the file, which also ends
            // the loop.
            if (size < 0 || dataStartOfChunk + size > bytes.Length)
                size = bytes.Length - dataStartOfChunk; // битые/усечённые чанки — в конец файла

            // A fmt chunk shorter than 16 bytes is ignored, and the defaults above stay in effect.
            if (id == "fmt " && size >= 16)
            {
                // The format tag is not used. The decoding choice below depends only on the bit
                // depth: 32 is read as float and 16 as signed integer.
                BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(dataStartOfChunk, 2));  // audio format (игнорируем)
                channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(dataStartOfChunk + 2, 2));
                sampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(dataStartOfChunk + 4, 4));
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(dataStartOfChunk + 14, 2));
            }
            else if (id == "data")
            {
                dataStart = dataStartOfChunk;
                // If there are several data chunks, the last one found wins.
                dataLength = (int)size;
            }
            // WAV chunks — word-aligned (size pad до чётного).
            p = dataStartOfChunk + (int)size + ((int)size & 1);
        }

        if (dataStart < 0)
            throw new InvalidOperationException($"WAV без data-чанка: {path}");
        if (channels < 1)
            channels = 1;

        int bytesPerSample = bitsPerSample / 8;
        if (bytesPerSample is not (2 or 4))
            throw new InvalidOperationException($"неподдерживаемая битность WAV {bitsPerSample} ({path})");

        int blockAlign = bytesPerSample * channels;
        // Не доверяем dataLength без усечения доступными байтами.
        int avail = Math.Min(dataLength, bytes.Length - dataStart);
        // A trailing partial frame is dropped. For example, 10 bytes of stereo int16 (blockAlign
        // 4) give 2 frames.
        int frames = blockAlign > 0 ? avail / blockAlign : 0;
        var span = bytes.AsSpan(dataStart, avail);
        var samples = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            // Усреднение по каналам.
            float sum = 0f;
            for (int ch = 0; ch < channels; ch++)
            {
                int off = i * blockAlign + ch * bytesPerSample;
                float v = bitsPerSample == 32
                    ? BinaryPrimitives.ReadSingleLittleEndian(span.Slice(off, 4))
                    : BinaryPrimitives.ReadInt16LittleEndian(span.Slice(off, 2)) / 32768f;
                sum += v;
            }
            // Channels are averaged, so a full-scale signal on only one of two channels comes out
            // at half amplitude.
            samples[i] = sum / channels;
        }
        return (samples, sampleRate);
    }

    /// <summary>
    /// Пишет 44-байтовый заголовок mono float32 WAV (WAVE_FORMAT_IEEE_FLOAT) на
    /// <paramref name="sampleCount"/> сэмплов. При стриминговой записи пишется с
    /// нулём, а RIFF size и data size патчит <see cref="DubMonoFloatWavWriter.Finish"/>.
    /// </summary>
    internal static void WriteHeader(Stream fs, long sampleCount, int sampleRate)
    {
        // The value 36 is the 44-byte header minus the 8 bytes of "RIFF" and its size field. For
        // example, 1000 samples give 4000 data bytes and a RIFF size of 4036.
        long dataBytes = sampleCount * 4;
        Span<byte> header = stackalloc byte[HeaderBytes];
        System.Text.Encoding.ASCII.GetBytes("RIFF").CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..8], (uint)(36 + dataBytes));
        System.Text.Encoding.ASCII.GetBytes("WAVE").CopyTo(header[8..]);
        System.Text.Encoding.ASCII.GetBytes("fmt ").CopyTo(header[12..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..20], 16);   // fmt size
        BinaryPrimitives.WriteUInt16LittleEndian(header[20..22], 3);    // WAVE_FORMAT_IEEE_FLOAT
        BinaryPrimitives.WriteUInt16LittleEndian(header[22..24], 1);    // mono
        BinaryPrimitives.WriteUInt32LittleEndian(header[24..28], (uint)sampleRate);
        // The byte rate is the sample rate times 4, because the file is mono with 4 bytes per
        // sample. 48000 Hz gives 192000.
        BinaryPrimitives.WriteUInt32LittleEndian(header[28..32], (uint)(sampleRate * 4)); // byte rate
        BinaryPrimitives.WriteUInt16LittleEndian(header[32..34], 4);    // block align
        BinaryPrimitives.WriteUInt16LittleEndian(header[34..36], 32);   // bits
        System.Text.Encoding.ASCII.GetBytes("data").CopyTo(header[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[40..44], (uint)dataBytes);
        fs.Write(header);
    }
}

/// <summary>
/// Стриминговый mono-float32 WAV-писатель: итоговый размер известен только после
/// записи всех сэмплов и тишины, поэтому заголовок патчится на Finish. Без полной
/// буферизации — длинный дубляж не грузит память.
/// </summary>
internal sealed class DubMonoFloatWavWriter : IDisposable
{
    private readonly FileStream _fs;
    private readonly int _sampleRate;
    private long _sampleCount;
    private bool _finished;
    private bool _disposed;

    public DubMonoFloatWavWriter(string path, int sampleRate)
    {
        _sampleRate = sampleRate;
        _fs = File.Create(path);
        // The header is written with zero sizes. Finish overwrites the size fields at offsets 4
        // and 40.
        DubMonoFloatWav.WriteHeader(_fs, 0, sampleRate); // размеры патчатся на Finish
    }

    public long SampleCount => _sampleCount;

    /// <summary>Вставляет тишину — ноль = 0.0f в IEEE754 = 4 байта подряд 0.</summary>
    public void WriteSilence(long samples)
    {
        if (samples <= 0) return;
        // Нулевой 4-КБ блок на стеке — тишина пишется кусками.
        Span<byte> blank = stackalloc byte[4096];
        blank.Clear();
        // For example, 1000 samples are 4000 bytes, written in one chunk of 4000. 2000 samples are
        // 8000 bytes, written as 4096 + 3904.
        long remaining = samples * 4;
        while (remaining > 0)
        {
            int n = (int)Math.Min(blank.Length, remaining);
            _fs.Write(blank[..n]);
            remaining -= n;
        }
        // The count is updated only after all bytes have been written.
        _sampleCount += samples;
    }

    /// <summary>Пишет срез сэмплов как mono-float32, без конвертации.</summary>
    public void WriteSamples(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0) return;
        Span<byte> bytes = stackalloc byte[4096 * 4];
        int pos = 0;
        while (pos < samples.Length)
        {
            int n = Math.Min(4096, samples.Length - pos);
            for (int i = 0; i < n; i++)
                BinaryPrimitives.WriteSingleLittleEndian(bytes[(i * 4)..], samples[pos + i]);
            _fs.Write(bytes[..(n * 4)]);
            pos += n;
        }
        _sampleCount += samples.Length;
    }

    public void Finish()
    {
        // Finish runs only once. Repeated calls, including the one from Dispose, do nothing.
        if (_finished) return;
        // Buffered samples are flushed before seeking back, so the patched sizes describe bytes
        // already written.
        _fs.Flush();
        // The data size comes from the counted samples, not from the stream length.
        long dataBytes = _sampleCount * 4;
        Span<byte> size = stackalloc byte[4];
        // The offsets 4 and 40 must match the layout in WriteHeader.
        _fs.Seek(4, SeekOrigin.Begin);                                  // RIFF size
        BinaryPrimitives.WriteUInt32LittleEndian(size, (uint)(36 + dataBytes));
        _fs.Write(size);
        _fs.Seek(40, SeekOrigin.Begin);                                 // data size
        BinaryPrimitives.WriteUInt32LittleEndian(size, (uint)dataBytes);
        _fs.Write(size);
        // The second flush pushes the patched header bytes to the file.
        _fs.Flush();
        _finished = true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposing without an explicit Finish still patches the header, so the file records the
        // true length.
        if (!_finished) Finish();
        _fs.Dispose();
    }
}
