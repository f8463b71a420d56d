/*
 * Checks a requested recording path setting and wraps it as a RecordingPathValue. Default mode
 * must carry a null path. Literal and template modes need a bounded absolute path of well-formed,
 * control-free Unicode. That path must also get through a trial RecordingPathTemplate.Resolve, and
 * any FormatException from it becomes an ArgumentException.
 */
using System.Buffers;
using System.Text;
namespace CallaVia.Studio.Core.Settings;
public sealed class RecordingPathChange
{
    public RecordingPathValue Value { get; }
    private RecordingPathChange(RecordingPathValue value) => Value = value;
    public static RecordingPathChange Create(string? path, string mode)
    {
        if (mode == "default")
        {
            if (path is not null) throw new ArgumentException("Default mode requires path:null.", nameof(path));
            return new(new(null, mode));
        }
        if (mode != "literal" && mode != "template")
            throw new ArgumentException("Select default, literal or template mode.", nameof(mode));
        if (string.IsNullOrWhiteSpace(path) || path.Length > RecordingPathTemplate.MaximumPathLength ||
            !RecordingPathTemplate.IsPortableAbsolute(path))
            throw new ArgumentException("Supply a bounded absolute recording path.", nameof(path));
        // A lone surrogate makes decoding return a status other than Done, so malformed UTF-16 is
        // rejected in the same way as control characters.
        for (int i = 0; i < path.Length;)
        {
            if (Rune.DecodeFromUtf16(path.AsSpan(i), out Rune current, out int consumed) != OperationStatus.Done ||
                Rune.IsControl(current))
                throw new ArgumentException("Recording paths require Unicode scalar values without controls.", nameof(path));
            i += consumed;
        }
        try
        {
            // A trial context with a 200-character title and epoch times checks brace syntax and
            // variable names without real session data. Passing requireHostAbsolute false lets a
            // POSIX or Windows absolute path pass on any host.
            _ = RecordingPathTemplate.Resolve(path, new(new string('x', 200), DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch),
                isTemplate: mode == "template", requireHostAbsolute: false);
        }
        catch (FormatException ex)
        {
            throw new ArgumentException("Invalid recording path template.", nameof(path), ex);
        }
        return new(new(path, mode));
    }
}
