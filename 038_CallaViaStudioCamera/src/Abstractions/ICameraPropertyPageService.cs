/*
 * Tries to show a camera's property page, found by device name, under a native owner handle.
 */
using System.Threading.Tasks;

namespace CallaVia.Studio.Camera.Abstractions;

public interface ICameraPropertyPageService
{
    bool IsSupported { get; }

    Task<bool> TryShowAsync(string deviceName, nint ownerHandle);
}
