namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Types with a stable element-id identity (e.g. imported shapes), so a
/// superseded duplicate element can be identified and dropped.
/// </summary>
public interface IHasId
{
    /// <summary>The element's stable id.</summary>
    Guid Id { get; }
}
