/*
 * Declares device icons, light roles and a light service. The service switches a LightDevice on or
 * off, and its state read is a nullable bool.
 */
namespace CallaVia.Studio.Services.LightControl;

public enum StudioDeviceIcon { Lighting, Television, Socket, Camera, Computer }

public enum LightRole
{
    /// <summary>
    /// None is 0, so an unset role reads as None.
    /// </summary>
    None = 0,
    Main = 1,
    Background = 2,
    Rim = 3,
}

public interface ILightControlService
{
    Task<bool> TurnOnAsync(LightDevice device, CancellationToken cancellationToken = default);
    Task<bool> TurnOffAsync(LightDevice device, CancellationToken cancellationToken = default);
    Task<bool?> GetStateAsync(LightDevice device);
}
