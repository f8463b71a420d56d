/*
 * Creates a clipboard storage lease for one payload id.
 */
namespace CallaVia.Studio.Services;

public interface IClipboardStorageLeaseFactory
{
    IClipboardStorageLease Create(Guid payloadId);
}
