/*
 * Immutable validation failure for one field, made of a field name, an error code and a message.
 */
namespace CallaVia.Studio.Services.EditorApi;

public sealed class EditorApiValidationError
{
    /// <summary>
    /// All three values must be non-null, but empty strings are accepted.
    /// </summary>
    public EditorApiValidationError(string field, string code, string message)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(message);

        Field = field;
        Code = code;
        Message = message;
    }

    public string Field { get; }
    public string Code { get; }
    public string Message { get; }
}
