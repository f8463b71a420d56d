using Vortice.MediaFoundation;

namespace CallaVia.Studio.Camera.Windows.MediaFoundation;

/// <summary>
/// Attribute set applied to the Media Foundation source reader when a camera session is
/// built. Each flag switches on a well-known attribute, whose GUID is kept in a field next to it.
/// </summary>
/// <remarks>
/// <para>Both attributes are optional and default off.</para>
/// <para><c>MF_LOW_LATENCY</c> asks the pipeline to favour cadence over throughput.</para>
/// <para><c>MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS</c> lets the MFT pipeline use GPU decoders
/// and converters.</para>
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public readonly record struct MfReaderTuning(
    bool LowLatency = false,
    bool HardwareTransforms = false)
{
    /// <summary><c>MF_LOW_LATENCY</c>.</summary>
    internal static readonly Guid LowLatencyAttribute =
        new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    /// <summary><c>MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS</c>.</summary>
    internal static readonly Guid HardwareTransformsAttribute =
        new("a634a91c-822b-41b9-a494-4de4643612b0");

    /// <summary>Writes the enabled attributes onto a source reader's attribute store.</summary>
    internal void ApplyTo(IMFAttributes attributes)
    {
        ArgumentNullException.ThrowIfNull(attributes);
        // A false flag writes nothing, so the store keeps any value it already holds instead of
        // getting an explicit 0.
        if (LowLatency)
        {
            // CheckError throws on a failing HRESULT, so if this write fails the
            // hardware-transforms write below is never attempted.
            attributes.SetUInt32(LowLatencyAttribute, 1).CheckError();
        }
        if (HardwareTransforms)
        {
            attributes.SetUInt32(HardwareTransformsAttribute, 1).CheckError();
        }
    }
}
