/*
 * Validates and holds the metadata of one scenario resource: its identifier, display file name,
 * media type and byte length. Checks run in the constructor, so an instance only exists with a
 * non-null id, a file name that passes the shared display-name rule, a lower-case type/subtype
 * media type and a nonnegative length. Media type checking splits the string at its single slash
 * and then checks each half's first character and remaining characters separately.
 */
namespace CallaVia.Studio.Domain.Mini.Scenarios;

public sealed record ScenarioResource
{
    public ScenarioResource(
        ScenarioResourceId id,
        string fileName,
        string mediaType,
        long byteLength)
    {
        ArgumentNullException.ThrowIfNull(id);
        // The file name uses the same rule as other display text: 1 to 255 Unicode scalar values,
        // no control characters.
        ScenarioTextRules.ValidateDisplayName(fileName, nameof(fileName));
        ValidateMediaType(mediaType);

        // Zero is allowed, so an empty resource is valid.
        if (byteLength < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(byteLength),
                byteLength,
                "Byte length must be nonnegative.");
        }

        Id = id;
        FileName = fileName;
        MediaType = mediaType;
        ByteLength = byteLength;
    }

    public ScenarioResourceId Id { get; }

    public string FileName { get; }

    public string MediaType { get; }

    public long ByteLength { get; }

    /// <summary>
    /// Accepts only a bare lower-case type/subtype with no parameters, since ';', '=' and spaces
    /// are not in the allowed character set.
    /// </summary>
    private static void ValidateMediaType(string mediaType)
    {
        ArgumentNullException.ThrowIfNull(mediaType);

        // IndexOf gives -1 when there is no slash; the length test below then sees a separator
        // index below 1 and rejects it.
        var separatorIndex = mediaType.IndexOf('/');
        // For "text/plain" the separator is at 4, so the subtype length is 10 - 4 - 1 = 5.
        var subtypeLength = mediaType.Length - separatorIndex - 1;
        // Each half must be 1 to 127 characters, and the first and last slash must coincide, so
        // "a/b/c" fails.
        if (separatorIndex < 1
            || separatorIndex > 127
            || subtypeLength < 1
            || subtypeLength > 127
            || separatorIndex != mediaType.LastIndexOf('/'))
        {
            throw new ArgumentException(
                "Media type must contain one canonical type/subtype pair.",
                nameof(mediaType));
        }

        // First characters get a stricter test than the rest: a leading symbol such as "+" or "."
        // is rejected here even though it is allowed later.
        var typeStart = mediaType[0];
        var typeStartIsValid = typeStart is >= 'a' and <= 'z'
            or >= '0' and <= '9';
        if (!typeStartIsValid)
        {
            throw new ArgumentException(
                "Media type components must start with a lower-case letter or digit.",
                nameof(mediaType));
        }

        var subtypeStart = mediaType[separatorIndex + 1];
        var subtypeStartIsValid = subtypeStart is >= 'a' and <= 'z'
            or >= '0' and <= '9';
        if (!subtypeStartIsValid)
        {
            throw new ArgumentException(
                "Media type components must start with a lower-case letter or digit.",
                nameof(mediaType));
        }

        // The loop starts at 1 because index 0 was checked above, and it stops before the slash.
        for (var characterIndex = 1; characterIndex < separatorIndex; characterIndex++)
        {
            AssertMediaTypeCharacter(mediaType[characterIndex]);
        }

        // The loop starts two past the slash because the subtype's first character was already
        // checked.
        for (
            var characterIndex = separatorIndex + 2;
            characterIndex < mediaType.Length;
            characterIndex++)
        {
            AssertMediaTypeCharacter(mediaType[characterIndex]);
        }
    }

    /// <summary>
    /// Upper-case letters fail here, so "Text/Plain" is rejected rather than normalized.
    /// </summary>
    private static void AssertMediaTypeCharacter(char character)
    {
        var isLowerLetter = character is >= 'a' and <= 'z';
        var isDigit = character is >= '0' and <= '9';
        var isAllowedSymbol = character is '!' or '#' or '$' or '&' or '+'
            or '-' or '.' or '^' or '_';
        if (!isLowerLetter && !isDigit && !isAllowedSymbol)
        {
            throw new ArgumentException(
                "Media type contains a noncanonical character.",
                "mediaType");
        }
    }
}
