/*
 * Declares private enums for the partial FrameSourceService: the kinds of frame source it
 * distinguishes and the outcomes of admitting an asynchronous start.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Media.Imaging;
using CallaVia.Studio.Core;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Recording.MediaSources;
using CallaVia.Studio.Services.WebRtc;
using CallaVia.Studio.WebRtc;

namespace CallaVia.Studio.Services;

public sealed partial class FrameSourceService : IDisposable, IAsyncDisposable, IActiveDocumentConsumer
{
    private enum SourceType
    {
        AnimatedImage,
        /// <summary>
        /// Animated is an alias sharing AnimatedImage's value, so the two compare equal and a
        /// switch cannot list both as separate cases.
        /// </summary>
        Animated = AnimatedImage,
        Video,
        Audio,
        ScreenCapture,
        Browser,
        NativeModel3D,
        Camera,
        Ndi,
        WebRtc,
    }

    private enum AsyncStartAdmission
    {
        Terminal,
        Published,
        RetryQueued,
        StartClaimed
    }
}
