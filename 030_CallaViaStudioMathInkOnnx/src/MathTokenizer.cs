/*
 * Loads a byte-level BPE vocabulary from a tokenizer JSON file and turns generated token ids back
 * into text. The constructor checks the model and decoder types, maps each id to its token string,
 * and builds the table from byte-level characters to raw bytes. Decode concatenates the bytes of
 * all kept tokens and reads them as UTF-8.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace CallaVia.Studio.MathInk.Onnx;

internal sealed class MathTokenizer
{
    /// <summary>
    /// Each vocab id is added exactly once, so a duplicate id in the file makes Dictionary.Add
    /// throw during construction.
    /// </summary>
    private readonly Dictionary<int, string> _tokens = new();
    private readonly Dictionary<char, byte> _bytes = new();
    public MathTokenizer(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        if (root.GetProperty("model").GetProperty("type").GetString() != "BPE" ||
            root.GetProperty("decoder").GetProperty("type").GetString() != "ByteLevel")
            throw new InvalidDataException("Ожидался ByteLevel BPE tokenizer Pix2Text-MFR.");
        foreach (var token in root.GetProperty("model").GetProperty("vocab").EnumerateObject())
            _tokens.Add(token.Value.GetInt32(), token.Name);
        int extra = 256;
        for (int value = 0; value < 256; value++)
        {
            // Bytes 33–126, 161–172 and 174–255 map to the character of the same code. The
            // remaining 68 bytes get characters 256 upward in ascending order, so byte 0 is char
            // 256 and byte 32 is char 288.
            bool printable = value is >= 33 and <= 126 || value is >= 161 and <= 172 or >= 174 and <= 255;
            _bytes.Add((char)(printable ? value : extra++), (byte)value);
        }
    }

    public string Decode(IEnumerable<long> ids)
    {
        var bytes = new List<byte>();
        foreach (long id in ids)
        {
            // Ids 0, 1, 2 and 4 are dropped; 2 is the id that Recognize uses to start and stop
            // generation.
            if (id is 0 or 1 or 2 or 4) continue;
            // Id 3 is always rejected, and an id beyond int range raises OverflowException from
            // the checked cast.
            if (id == 3 || !_tokens.TryGetValue(checked((int)id), out string? token))
                throw new InvalidDataException("Распознаватель вернул неизвестный token.");
            foreach (char scalar in token)
            {
                if (_bytes.TryGetValue(scalar, out byte value)) bytes.Add(value);
                else throw new InvalidDataException("Некорректный ByteLevel token.");
            }
        }
        // Bytes are decoded all at once, so a multi-byte UTF-8 character split across two tokens
        // is still rejoined correctly.
        return Encoding.UTF8.GetString(bytes.ToArray()).Trim();
    }
}
