/*
 * Registers three Avalonia styled properties on the takes workspace control, holding its view
 * model, whether subtitles show, and whether a take action is busy.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Controls.Takes;

public partial class TakesWorkspace : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Nullable and unset by default, so the control can exist before a view model is assigned.
    /// </summary>
    public static readonly StyledProperty<RecordedTakesViewModel?> ViewModelProperty =
        AvaloniaProperty.Register<TakesWorkspace, RecordedTakesViewModel?>(nameof(ViewModel));

    /// <summary>
    /// Defaults to false when never set.
    /// </summary>
    public static readonly StyledProperty<bool> AreSubtitlesVisibleProperty =
        AvaloniaProperty.Register<TakesWorkspace, bool>(nameof(AreSubtitlesVisible));

    /// <summary>
    /// Named by a string literal, so a rename must keep this text and any binding path in step.
    /// </summary>
    public static readonly StyledProperty<bool> IsTakeActionBusyProperty =
        AvaloniaProperty.Register<TakesWorkspace, bool>("IsTakeActionBusy");
}
