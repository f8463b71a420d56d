namespace CallaVia.Studio.Services.DocumentImport;

/// <summary>
/// Element id and scoped key behavior across repeated imports.
/// </summary>
internal enum ImportedIdentity
{
    /// <summary>Deterministic from (sourceFingerprint, slideOrdinal, shapeOrdinal) —
    /// the same upstream element carries the same key across re-imports.</summary>
    Fresh,

    /// <summary>An already-assigned id and scoped key is preserved; a new sequential one is
    /// assigned only when missing. Animations are ignored in this mode.</summary>
    PreserveSource
}
