/*
 * Declares two output-start hooks: an encoder that initializes from an EncoderConfig plus a final
 * capability gate callback, and a publication step whose CommitRunning receives the callback that
 * publishes the owner as running.
 */
using CallaVia.Studio.Engine.FFmpeg;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Components;
using CallaVia.Studio.Engine.Windows.Components.Audio;
using CallaVia.Studio.Engine.Windows.Components.Platform;
using CallaVia.Studio.Engine.Windows.Components.Streaming;
using CallaVia.Studio.Engine.Windows.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Output;

internal interface IExternalCommitGatedVideoEncoder
{
    Task InitializeWithExternalCommitGateAsync(
        EncoderConfig config,
        Action finalCapabilityGate);
}

internal interface IOutputStartPublication
{
    void CommitRunning(Action publishOwnerRunning);
}
