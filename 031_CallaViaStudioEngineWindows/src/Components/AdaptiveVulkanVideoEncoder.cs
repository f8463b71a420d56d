/*
 * Names which vendor an encoder belongs to (software or one of three hardware vendors) and a
 * three-step speed-to-quality tier for encoder selection.
 */
using CallaVia.Studio.Engine.FFmpeg;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Components.Audio;
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Engine.Windows.Components.Streaming;
using CallaVia.Studio.Engine.Windows.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Components;

public enum EncoderVendor
{
    Software,
    Nvidia,
    Intel,
    Amd,
}

public enum EncoderQualityTier
{
    Speed,
    Balanced,
    Quality,
}
