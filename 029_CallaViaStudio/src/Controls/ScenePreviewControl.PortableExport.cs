using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CallaVia.Studio.Controls.SceneCanvasHelpers;

namespace CallaVia.Studio.Controls;

public sealed partial class ScenePreviewControl
{
    /// <summary>
    /// Detaches the portable visual for an export and keeps the published source, so the
    /// returned suppression can republish it.
    /// </summary>
    internal async Task<PortableExportSuppression> BeginPortableExportSuppressionAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        var source = _portableDesired;
        await DetachPortableAsync();
        return new PortableExportSuppression(this, source);
    }

    /// <summary>Rebuilds the portable visual if a source is published and none is attached.</summary>
    internal void InvalidateComposition()
    {
        Dispatcher.UIThread.VerifyAccess();
        InitializePortableVisual();
        PublishPortableGeometry();
        InvalidateVisual();
    }

    /// <summary>Surfaces the failure of a finished deferred retirement of the portable visual.</summary>
    internal void DrainDeferredResources()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (_portableRetirement is { IsFaulted: true, Exception: { } failure })
            ExceptionDispatchInfo.Capture(failure.InnerExceptions.Count == 1
                ? failure.InnerExceptions[0] : failure).Throw();
    }

    private void RestorePortableSource(PortablePreviewState source)
    {
        // A source published during the suppression is newer and wins.
        if (_portableDesired is not null) return;
        if (_portableReadiness.Task.IsCompleted)
        {
            _portableReadiness = new(TaskCreationOptions.RunContinuationsAsynchronously);
            PortablePreviewFailure = null;
        }
        _portableDesired = source;
        InitializePortableVisual();
        PublishPortableGeometry();
    }

    internal sealed class PortableExportSuppression : IDisposable
    {
        private PortablePreviewState? _source;
        private int _resumed;

        internal PortableExportSuppression(ScenePreviewControl target, PortablePreviewState? source)
        {
            Target = target;
            _source = source;
        }

        internal ScenePreviewControl Target { get; }

        /// <summary>
        /// Republishes the source detached for the export once the retirement has finished. The
        /// detach retired the visual, so a new one lays its text out afresh whatever rebuildFont
        /// asks.
        /// </summary>
        internal async Task ResumeAsync(bool rebuildFont)
        {
            Dispatcher.UIThread.VerifyAccess();
            if (Interlocked.Exchange(ref _resumed, 1) != 0) return;
            var source = _source;
            _source = null;
            var retirement = Target._portableRetirement;
            await retirement.ConfigureAwait(
                ConfigureAwaitOptions.SuppressThrowing | ConfigureAwaitOptions.ContinueOnCapturedContext);
            // A failed retirement blocks the visual for good; DrainDeferredResources reports it.
            if (retirement.IsCompletedSuccessfully && source is { } state)
                Target.RestorePortableSource(state);
        }

        public void Dispose()
        {
            if (Volatile.Read(ref _resumed) != 0) return;
            Dispatcher.UIThread.Post(() => _ = ResumeAsync(rebuildFont: false));
        }
    }
}
