using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using CallaVia.Studio.Effects.Maxine.Runtime;

namespace CallaVia.Studio.Effects.Maxine.Interop;

/// <summary>
/// DeviceGeneration is part of the key so a texture pointer reused after a device recreation never
/// maps to a stale registration.
/// </summary>
internal readonly record struct MaxineD3D11ImageBindingKey(
    long DeviceGeneration,
    nint Texture,
    int Width,
    int Height);

/// <summary>
/// Effect-owned registration of one Maxine image and its backing D3D texture.
/// Reference counting keeps the NvCV image valid while any reference can still
/// use it; the last reference to be disposed releases the NvCV image.
/// <see cref="Quarantine"/> stops further use of the registration before that.
/// </summary>
internal sealed class MaxineD3D11ImageBinding : IDisposable
{
    private static readonly Lock RegistrationGate = new();
    private static readonly Dictionary<MaxineD3D11ImageBindingKey, Registration> Registrations = [];

    private readonly MaxineD3D11ImageBindingKey _key;
    private Registration? _registration;

    /// <summary>Creates or acquires exactly one registration per device/texture/geometry key.</summary>
    public static MaxineD3D11ImageBinding Acquire(MaxineD3D11ImageBindingKey key)
    {
        // Zero or negative values are rejected here so that no registration exists for an unusable
        // texture.
        if (key.DeviceGeneration <= 0 || key.Texture == 0 || key.Width <= 0 || key.Height <= 0)
            throw new ArgumentException("A D3D11 registration needs a positive generation, texture and geometry.", nameof(key));

        using (RegistrationGate.EnterScope())
        {
            if (!Registrations.TryGetValue(key, out var registration))
            {
                registration = new Registration(key);
                Registrations.Add(key, registration);
            }
            // A registration whose release was requested must not be revived
            // by a new reference.
            if (registration.ReleaseRequested)
                throw new InvalidOperationException("A failed D3D11 registration teardown still owns this texture; retry its disposal before acquiring it.");
            // Checked so a counter overflow throws rather than wrapping to a count that would free
            // the image early.
            registration.References = checked(registration.References + 1);
            return new MaxineD3D11ImageBinding(key, registration);
        }
    }

    public nint Texture => _key.Texture;
    public int Width => _key.Width;
    public int Height => _key.Height;

    private Registration Current
    {
        get
        {
            var registration = Volatile.Read(ref _registration);
            if (registration is null)
                throw new ObjectDisposedException(nameof(MaxineD3D11ImageBinding));
            if (registration.ReleaseRequested)
                throw new InvalidOperationException("D3D11 registration teardown must be retried before this texture can be used.");
            return registration;
        }
    }

    public ref NvCVImage Image => ref Current.Image;
    public bool Initialized => Current.Initialized;
    internal Action? BeforeRelease { get; set; }
    internal bool RetainsDescriptor => Volatile.Read(ref _registration)?.HasDescriptorPin ?? false;

    private MaxineD3D11ImageBinding(MaxineD3D11ImageBindingKey key, Registration registration)
    {
        _key = key;
        _registration = registration;
    }

    /// <summary>
    /// Enters the registration's lifetime gate for one use of the shared descriptor.
    /// Every caller must pass its mapped texture directly to Maxine while holding it.
    /// </summary>
    public Lock.Scope EnterImageUse()
    {
        var registration = Current;
        var guard = registration.Gate.EnterScope();
        // Close the race with a release request that was published while waiting
        // for the lifetime gate.
        if (!ReferenceEquals(registration, Volatile.Read(ref _registration))
            || registration.ReleaseRequested)
        {
            guard.Dispose();
            throw new ObjectDisposedException(nameof(MaxineD3D11ImageBinding));
        }
        return guard;
    }

    /// <summary>
    /// Initializes the shared NvCV descriptor only when no reference has already
    /// done so. The lifetime registration is the single authority for that flag.
    /// </summary>
    public NvCVStatus Initialize()
    {
        using var guard = EnterImageUse();
        // Runs under the lifetime gate, so two references cannot initialize the descriptor at the
        // same moment.
        return Current.Initialize();
    }

    /// <summary>
    /// Prevents any not-yet-started work from using this registration. The native
    /// resources are released later by <see cref="Dispose"/>.
    /// </summary>
    internal void Quarantine()
    {
        // Lock order is always global gate, then registration gate, as in Dispose, so neither can
        // deadlock the other.
        using (RegistrationGate.EnterScope())
        {
            var registration = _registration;
            if (registration is null)
                return;
            using (registration.Gate.EnterScope())
                registration.ReleaseRequested = true;
        }
    }

    public void Dispose()
    {
        // The global gate blocks Acquire from finding the entry while the last reference tears it
        // down.
        using var guard = RegistrationGate.EnterScope();
        var registration = _registration;
        if (registration is null)
            return;

        using (registration.Gate.EnterScope())
        {
            // Keep mutation of the registration record serialized. No other
            // thread may acquire or initialize it while the owner closes the
            // last reference and physically releases the NvCV image.
            if (registration.References == 1)
            {
                registration.ReleaseRequested = true;
                // If this throws, References and the dictionary entry stay unchanged and
                // ReleaseRequested stays true, so Acquire refuses the key and Dispose can be
                // retried.
                registration.Dispose(BeforeRelease);
                Registrations.Remove(_key);
            }
            registration.References--;
            Volatile.Write(ref _registration, null!);
        }
    }

    private sealed class Registration
    {
        private readonly MaxineD3D11ImageBindingKey _key;
        private GCHandle _descriptorPin;

        public Registration(MaxineD3D11ImageBindingKey key)
        {
            _key = key;
            // The one-element array is pinned so native code keeps a stable descriptor address for
            // the registration's lifetime.
            _descriptorPin = GCHandle.Alloc(_image, GCHandleType.Pinned);
        }

        public Lock Gate { get; } = new();
        public int References;
        public volatile bool ReleaseRequested;
        public bool Initialized { get; private set; }
        public bool HasDescriptorPin => _descriptorPin.IsAllocated;
        public ref NvCVImage Image => ref _image[0];
        private readonly NvCVImage[] _image = new NvCVImage[1];

        public NvCVStatus Initialize()
        {
            ObjectDisposedException.ThrowIf(!_descriptorPin.IsAllocated, this);
            if (Initialized)
                return NvCVStatus.NVCV_SUCCESS;

            var status = NvCVImageAPI.NvCVImage_InitFromD3D11Texture(ref Image, _key.Texture);
            Initialized = status == NvCVStatus.NVCV_SUCCESS;
            return status;
        }

        public void Dispose(Action? beforeRelease)
        {
            // Physical teardown is one-shot.
            if (!_descriptorPin.IsAllocated)
                return;

            beforeRelease?.Invoke();
            // The descriptor is deallocated when initialized or when native code has set a delete
            // pointer or procedure.
            if (Initialized || Image.DeletePtr != 0 || Image.DeleteProc != 0)
                NvCVImageAPI.NvCVImage_Dealloc(ref Image);
            Image = default;
            Initialized = false;
            // Freeing the pin last marks teardown as done, so a retried Dispose returns early.
            _descriptorPin.Free();
        }
    }
}
