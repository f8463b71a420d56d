/*
 * Holds the outcome of a calibration check: a status, the camera device used, expected and touched
 * point lists, and mean, P95 and maximum error figures, all serialized under their C# names.
 */
using System.Text.Json.Serialization;

namespace CallaVia.Studio.Domain.Input;

public sealed class CalibrationVerificationData
{
    [JsonPropertyName("Status")]
    public CalibrationVerificationStatus Status { get; set; }

    [JsonPropertyName("CameraDeviceId")]
    public string? CameraDeviceId { get; set; }

    [JsonPropertyName("Expected")]
    public CalibrationPoint[] Expected
    {
        get => _expected;
        // Assigning null, whether from code or from a JSON null, stores an empty array, so readers
        // never see null here.
        set => _expected = value ?? Array.Empty<CalibrationPoint>();
    }

    [JsonPropertyName("Touched")]
    public CalibrationPoint[] Touched
    {
        get => _touched;
        set => _touched = value ?? Array.Empty<CalibrationPoint>();
    }

    [JsonPropertyName("MeanErrorDip")]
    public double MeanErrorDip { get; set; }

    [JsonPropertyName("P95ErrorDip")]
    public double P95ErrorDip { get; set; }

    [JsonPropertyName("MaximumErrorDip")]
    public double MaximumErrorDip { get; set; }

    private CalibrationPoint[] _expected = Array.Empty<CalibrationPoint>();
    private CalibrationPoint[] _touched = Array.Empty<CalibrationPoint>();
}
