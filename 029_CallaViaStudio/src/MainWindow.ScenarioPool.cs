using System.Globalization;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Domain.Mini.Scenarios;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Services.Mini;
using CallaVia.Studio.Services.Mini.Scenarios;
using CallaVia.Studio.Services.Mini.Scenarios.VlScenario;
using CallaVia.Studio.Services.Notifications;
using CallaVia.Studio.ViewModels.Mini.Scenarios;

namespace CallaVia.Studio;

public partial class MainWindow
{
    private static readonly FilePickerFileType ScenarioFileType = new("CallaVia scenario") { Patterns = ["*.vlss"] };

    /// <summary>
    /// Opens the scenario pool from the project settings and carries out the chosen action.
    /// </summary>
    internal async Task OpenKioskScenarioPoolFromSettingsAsync(Window owner)
    {
        if (_miniKioskRuntime is not { } runtime)
            return;
        var entries = await _miniScenarioCatalog.RefreshAsync(_lifetimeCancellation.Token);
        var selection = await new MiniScenarioPoolWindow(entries).ShowDialog<MiniScenarioPoolSelection?>(owner);
        if (selection is null)
            return;
        await HandleScenarioPoolSelectionAsync(owner, runtime, selection);
        _studioPanelViewModel?.RefreshKioskState();
    }

    /// <summary>
    /// Carries out one pool action; returns whether it took effect (for Activate: whether the
    /// scenario is now the active one). File and scenario faults are reported, not thrown.
    /// </summary>
    private async Task<bool> HandleScenarioPoolSelectionAsync(
        Window owner,
        MiniKioskRuntime runtime,
        MiniScenarioPoolSelection selection)
    {
        var token = _lifetimeCancellation.Token;
        try
        {
            switch (selection.Action)
            {
                case MiniScenarioPoolAction.Add:
                    var picked = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        AllowMultiple = true,
                        FileTypeFilter = [ScenarioFileType],
                    });
                    return _miniScenarioCatalog.AddPaths(picked.Select(file => file.TryGetLocalPath())
                        .OfType<string>()) > 0;
                case MiniScenarioPoolAction.Create:
                    return await EditPoolScenarioAsync(owner, runtime, null, token);
                case MiniScenarioPoolAction.Edit when selection.Path is { } editPath:
                    return await EditPoolScenarioAsync(owner, runtime, editPath, token);
                case MiniScenarioPoolAction.ExportText when selection.Path is { } exportPath:
                    return await ExportPoolScenarioTextAsync(owner, runtime, exportPath, token);
                case MiniScenarioPoolAction.Delete when selection.Path is { } deletePath:
                    // The running scenario is closed first; a take in progress keeps its file.
                    if (string.Equals(runtime.PrimaryScenarioPath, deletePath, StringComparison.OrdinalIgnoreCase)
                        && runtime.DeactivateScenario() != MiniScenarioFileActivationOutcome.Deactivated)
                        return false;
                    return _miniScenarioCatalog.Delete(deletePath);
                case MiniScenarioPoolAction.Activate when selection.Path is { } activatePath:
                    if (await runtime.ActivateScenarioFileAsync(activatePath, token) != MiniScenarioFileActivationOutcome.Activated)
                        return false;
                    _miniScenarioCatalog.SetActive(activatePath);
                    return true;
                case MiniScenarioPoolAction.Deactivate:
                    if (runtime.DeactivateScenario() != MiniScenarioFileActivationOutcome.Deactivated)
                        return false;
                    _miniScenarioCatalog.SetActive(string.Empty);
                    return true;
                default:
                    return false;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException or MiniScenarioStoreException
            or VlScenarioContractException)
        {
            DiagnosticsLogger.Warn("MiniScenarioPool", selection.Action + " failed with " + exception.GetType().Name + ".");
            App.Services?.GetService<INotificationService>()?.ShowError(
                LocalizationManager.Instance.Get("KioskScenarioPoolTitle"), exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Edits a pooled scenario (or a new one when <paramref name="path"/> is null) in the scenario
    /// editor, then saves it to its file and makes it the active scenario.
    /// </summary>
    private async Task<bool> EditPoolScenarioAsync(Window owner, MiniKioskRuntime runtime, string? path, CancellationToken token)
    {
        await using var session = path is null
            ? await runtime.CreateScenarioEditSessionAsync(
                runtime.CreateEmptyScenario(LocalizationManager.Instance.Get("KioskScenarioNewName")))
            : await runtime.OpenScenarioEditSessionAsync(path, token);
        var document = session.Document
            ?? throw new InvalidOperationException("The scenario edit session holds no document.");

        // The assistant needs an organization; without a signed-in one the editor works offline.
        var organization = await _editorOrganizationProvider.TryGetOrganizationIdAsync(token);
        bool assistantAvailable = Guid.TryParse(organization, out var organizationId) && organizationId != Guid.Empty;
        using var editor = new MiniScenarioEditorViewModel(
            document,
            session.Revision,
            organizationId,
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
            _scenarioAssistant,
            action => Dispatcher.UIThread.Post(action),
            assistantAvailable: assistantAvailable);
        var submission = await new MiniScenarioEditorWindow(editor, _miniScenarioMaterialFlow)
            .ShowDialog<MiniScenarioEditorSubmission?>(owner);
        if (submission is null)
            return false;

        string target = path ?? CreatePoolScenarioPath(submission.Document.Name);
        var outcome = await runtime.SaveAndActivateScenarioAsync(
            session,
            submission.Document,
            submission.BaseRevision,
            target,
            path is null ? MiniScenarioSaveMode.CreateNew : MiniScenarioSaveMode.ReplaceExisting,
            token);
        if (path is null)
            _miniScenarioCatalog.AddPaths([target]);
        if (outcome != MiniScenarioFileActivationOutcome.Activated)
            return false;
        _miniScenarioCatalog.SetActive(target);
        return true;
    }

    /// <summary>A new scenario goes into the shared scenario directory under a free file name.</summary>
    private string CreatePoolScenarioPath(string name)
    {
        var directory = _appSettings.KioskScenarioDirectory;
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("The shared scenario directory is not set.");
        Directory.CreateDirectory(directory);
        var invalid = Path.GetInvalidFileNameChars();
        var baseName = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        if (baseName.Length == 0)
            baseName = "scenario";
        var candidate = Path.Combine(directory, baseName + ".vlss");
        for (int suffix = 2; File.Exists(candidate); suffix++)
            candidate = Path.Combine(directory, $"{baseName}_{suffix}.vlss");
        return candidate;
    }

    /// <summary>Writes a pooled scenario's text to a plain text file the user picks.</summary>
    private async Task<bool> ExportPoolScenarioTextAsync(Window owner, MiniKioskRuntime runtime, string path, CancellationToken token)
    {
        string text;
        string name;
        await using (var session = await runtime.OpenScenarioEditSessionAsync(path, token))
        {
            var document = session.Document
                ?? throw new InvalidOperationException("The scenario edit session holds no document.");
            text = document.Text;
            name = document.Name;
        }

        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = name + ".txt",
            DefaultExtension = "txt",
            FileTypeChoices = [FilePickerFileTypes.TextPlain],
        });
        if (file is null)
            return false;
        await using var stream = await file.OpenWriteAsync();
        stream.SetLength(0);
        await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(true));
        await writer.WriteAsync(text.AsMemory(), token);
        return true;
    }
}
