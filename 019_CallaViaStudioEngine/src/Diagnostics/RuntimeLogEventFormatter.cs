/*
 * Renders each Serilog event through the given output template into a fixed 8192-character buffer
 * and writes the result to the sink output. When the buffer overflows, the tail is replaced with a
 * truncation marker. For events at Warning level or above with a rendered-text source, a record
 * ticket is taken before formatting and the same text is published. A publish failure is reported
 * but does not stop the write; a formatting failure is reported and rethrown.
 */
using System.Buffers;
using System.Text;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Applies the recorder's bounded, truncation-marked message contract while
/// preserving any existing Serilog properties in the supplied output template.
/// It remains usable as a conventional sink formatter when rendered-text capture
/// is inactive.
/// </summary>
internal sealed class RuntimeLogEventFormatter : ITextFormatter
{
    internal const int MaximumCharacters = 8 * 1024;
    internal const int MaximumUtf8Bytes = 32 * 1024;
    internal const string TruncationMarker = "[runtime log event truncated]\n";

    private readonly MessageTemplateTextFormatter _formatter;
    private readonly RuntimeRenderedLogSource? _renderedText;
    private readonly Guid _loggerEpoch;

    internal RuntimeLogEventFormatter(string outputTemplate,
        IFormatProvider? formatProvider = null,
        RuntimeRenderedLogSource? renderedText = null,
        Guid loggerEpoch = default)
    {
        ArgumentNullException.ThrowIfNull(outputTemplate);
        _formatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);
        _renderedText = renderedText;
        _loggerEpoch = loggerEpoch;
    }

    public void Format(LogEvent logEvent, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(logEvent);
        ArgumentNullException.ThrowIfNull(output);
        // The ticket is requested before formatting so that a formatting exception can still be
        // reported against it.
        var ticket = _renderedText is not null && logEvent.Level >= LogEventLevel.Warning
            ? _renderedText.TryBeginRecord(_loggerEpoch)
            : default;
        using var buffer = new BoundedTextWriter(output.FormatProvider);
        try
        {
            _formatter.Format(logEvent, buffer);
            // The span points into the pooled buffer, so it is consumed before the buffer is
            // disposed.
            var text = buffer.FinalizeText();
            output.Write(text);
            if (ticket.Valid)
            {
                try
                {
                    _renderedText!.TryPublish(ticket, logEvent.Timestamp,
                        logEvent.Level, text, buffer.Truncated);
                }
                catch (Exception)
                {
                    _renderedText?.ReportProducerFailure();
                }
            }
        }
        catch
        {
            if (ticket.Valid)
                _renderedText?.ReportProducerFailure();
            throw;
        }
    }

    private sealed class BoundedTextWriter : TextWriter
    {
        private char[] _buffer = ArrayPool<char>.Shared.Rent(MaximumCharacters);
        private int _count;
        private bool _truncated;
        private bool _finalized;

        public BoundedTextWriter(IFormatProvider? formatProvider) : base(formatProvider) { }

        internal bool Truncated => _truncated;
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            // Extra characters are dropped but still mark the event as truncated.
            if (_count == MaximumCharacters)
            {
                _truncated = true;
                return;
            }
            _buffer[_count++] = value;
        }

        public override void Write(string? value)
        {
            if (value is not null) Write(value.AsSpan());
        }

        public override void Write(char[] buffer, int index, int count)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            Write(buffer.AsSpan(index, count));
        }

        public override void Write(ReadOnlySpan<char> buffer)
        {
            // Copies as much as fits; once the buffer is full, copied is 0 and every further write
            // only sets the truncated flag.
            var copied = Math.Min(MaximumCharacters - _count, buffer.Length);
            buffer[..copied].CopyTo(_buffer.AsSpan(_count, copied));
            _count += copied;
            _truncated |= copied != buffer.Length;
        }

        internal ReadOnlySpan<char> FinalizeText()
        {
            if (!_finalized && _truncated)
            {
                var marker = TruncationMarker.AsSpan();
                // The 30-character marker leaves 8162 kept characters; if index 8161 holds a high
                // surrogate, only 8161 are kept and the text is 8191 characters long, so a
                // surrogate pair is never split.
                var kept = MaximumCharacters - marker.Length;
                if (char.IsHighSurrogate(_buffer[kept - 1]))
                    kept--;
                marker.CopyTo(_buffer.AsSpan(kept));
                _count = kept + marker.Length;
            }
            // Later calls return the same text without applying the marker a second time.
            _finalized = true;
            return _buffer.AsSpan(0, _count);
        }

        protected override void Dispose(bool disposing)
        {
            var buffer = _buffer;
            if (buffer is not null)
            {
                _buffer = null!;
                // Cleared on return so rendered log text does not remain in the shared pool.
                ArrayPool<char>.Shared.Return(buffer, true);
            }
            base.Dispose(disposing);
        }
    }
}
