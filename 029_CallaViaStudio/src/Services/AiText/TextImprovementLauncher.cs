using System;
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Controls.Dialogs;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.ViewModels.AiText;

namespace CallaVia.Studio.Services.AiText;

/// <summary>
/// Открывает окно «Улучшить текст (ИИ)» над выбранным текстом.
/// </summary>
public sealed class TextImprovementLauncher
{
    private readonly ITextImprovementService _service;

    public TextImprovementLauncher(ITextImprovementService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    /// <summary>
    /// Показывает окно для <paramref name="text"/> элемента <paramref name="element"/>.
    /// <paramref name="owner"/> может быть <c>null</c> — тогда окно показывается без владельца.
    /// </summary>
    public void OpenFor(Scene scene, SceneElement element, TextProperties text, Window? owner)
    {
        // A missing scene, element or text opens nothing.
        if (scene is null || element is null || text is null) return;

        var vm = new TextImprovementViewModel(_service, scene, element, text,
            dispatch: a => Dispatcher.UIThread.Post(a));
        var window = new TextImprovementWindow { DataContext = vm };
        // With an owner the window is modal over it; otherwise it is shown modeless.
        if (owner is not null)
            window.ShowDialog(owner);
        else
            window.Show();
    }
}
