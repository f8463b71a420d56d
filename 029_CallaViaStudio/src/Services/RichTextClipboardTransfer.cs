using Avalonia.Input;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

/// <summary>Text read back from the clipboard; Runs is null when only plain text was available.</summary>
internal sealed record RichTextClipboardContent(
    string Text,
    IReadOnlyList<TextRun>? Runs,
    IReadOnlyList<int>? ParagraphListTypes,
    IReadOnlyList<int>? ParagraphListLevels,
    string? Warning);

/// <summary>Puts a text selection on the clipboard as the CallaVia payload, HTML and plain text, and reads it back.</summary>
internal static class RichTextClipboardTransfer
{
    internal static readonly DataFormat<byte[]> RichTextFormat = DataFormat.CreateBytesApplicationFormat("CallaVia.RichText");
    internal static readonly DataFormat<string> HtmlFormat = DataFormat.CreateStringPlatformFormat("text/html");

    public static DataTransfer Create(TextProperties properties, int start, int length)
    {
        ArgumentNullException.ThrowIfNull(properties);
        var payload = RichTextClipboardCodec.SerializeSelectionBytes(
            properties, start, length, includeParagraphs: true, includeLevels: true);
        var html = RichTextClipboardCodec.SerializeHtmlSelection(properties, start, length);
        var range = properties.NormalizeTextRange(start, checked(start + length));

        var item = new DataTransferItem();
        item.Set(RichTextFormat, payload);
        item.Set(HtmlFormat, html);
        item.SetText(properties.Text.Substring(range.Start, range.Length));
        var data = new DataTransfer();
        data.Add(item);
        return data;
    }

    /// <summary>
    /// Prefers the CallaVia payload; when it is missing the plain text is taken, and when it is
    /// unreadable the plain text is taken with a warning that the formatting was lost.
    /// </summary>
    public static async Task<RichTextClipboardContent?> ReadAsync(IAsyncDataTransfer data)
    {
        ArgumentNullException.ThrowIfNull(data);
        string? warning = null;
        if (data.Contains(RichTextFormat) && await data.TryGetValueAsync(RichTextFormat) is { } bytes)
        {
            try
            {
                var payload = RichTextClipboardCodec.DeserializeFragmentBytes(bytes);
                return new RichTextClipboardContent(
                    string.Concat(payload.Runs.Select(run => run.Text)), payload.Runs,
                    payload.ParagraphListTypes, payload.ParagraphListLevels, null);
            }
            catch (InvalidDataException exception)
            {
                warning = exception.Message;
            }
        }

        var text = await data.TryGetTextAsync();
        if (text is null)
            return null;
        if (text.Length > RichTextClipboardCodec.MaximumTextLength)
            throw new InvalidDataException("Clipboard text is too large.");
        return new RichTextClipboardContent(text, null, null, null, warning);
    }
}
