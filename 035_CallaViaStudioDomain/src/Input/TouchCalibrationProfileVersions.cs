namespace CallaVia.Studio.Domain.Input;

/// <summary>
/// Persisted compatibility identities for a calibrated 3x3 touch transform. How
/// those bytes are unambiguously serialized is host infrastructure's concern.
/// </summary>
public static class TouchCalibrationProfileVersions
{
    /// <summary>
    /// Stored profiles are checked against these three identities; bump the matching one when that
    /// aspect changes.
    /// </summary>
    public const int CurrentSchema = 3;
    public const int CurrentAlgorithm = 1;
    public const int CurrentCoordinateSpace = 2;
}
