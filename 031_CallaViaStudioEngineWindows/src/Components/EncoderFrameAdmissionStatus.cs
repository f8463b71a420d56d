using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Engine.Windows.Components.Streaming;
using CallaVia.Studio.Engine.Windows.Output;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>Outcome of offering a frame to the selected encoder.</summary>
internal enum EncoderFrameAdmissionStatus
{
    /// <summary>The selected encoder attempt is closed and may be replaced.</summary>
    Terminal,

    /// <summary>The frame owns a keyed-mutex lease and must be submitted or poisoned.</summary>
    Accepted,

    /// <summary>The selected encoder cannot take another upload yet.</summary>
    Retryable,

    /// <summary>The frame was refused without closing the encoder attempt.</summary>
    NotAccepted,
}
