/*
 * Checks that the settings window binds only to members its view models have. A sink replacing
 * Avalonia's logger records binding warnings about missing members. The test opens settings, shows
 * every page in turn and expects no such warning; the earlier sink is put back afterwards.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.LogicalTree;
using Xunit;

namespace CallaVia.Studio.Tests.App;

[Collection(AppProfileCollection.Name)]
public class BindingHealthTests
{
    // Once recording, collects the bindings outside the main window whose path names a member their
    // data context lacks.
    private sealed class MissingMemberSink : ILogSink
    {
        public bool Recording { get; set; }
        public List<string> Errors { get; } = [];
        /// <summary>
        /// Only warnings and errors from the binding area reach Log.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) { }
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            var text = string.Join(" | ", propertyValues);
            // Sources under the main window are skipped, and of the rest only the missing-accessor
            // message is kept.
            if (Recording && source is ILogical control && !control.GetLogicalAncestors().OfType<MainWindow>().Any()
                && text.Contains("Could not find a matching property accessor", StringComparison.Ordinal))
                Errors.Add(text);
        }
    }

    [AvaloniaFact]
    public async Task EverySettingsPageBindsToMembersItsViewModelHas()
    {
        var previousSink = Logger.Sink;
        var sink = new MissingMemberSink();
        Logger.Sink = sink;
        try
        {
            await ProgramWindow.RunAsync(async (window, viewModel) =>
            {
                // The title bar's settings entry: one window, whose list switches the page shown.
                sink.Recording = true;
                window.OpenSettingsWindow();
                for (var page = 0; page < viewModel.Settings.Pages.Count; page++)
                {
                    viewModel.Settings.SelectedPageIndex = page;
                    // The condition never holds, so this only pumps the UI for 300 ms, letting the
                    // newly shown page bind and log.
                    await ProgramWindow.PumpUntil(() => false, TimeSpan.FromMilliseconds(300));
                }

                Assert.Empty(sink.Errors);
            });
        }
        finally
        {
            // Restored in finally, so a failed assertion does not leave this sink on the
            // process-wide logger for later tests.
            Logger.Sink = previousSink;
        }
    }
}
