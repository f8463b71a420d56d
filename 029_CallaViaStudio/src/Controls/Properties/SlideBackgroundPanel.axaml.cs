/*
 * Keeps a color picker and the project view model's current slide background color in step both
 * ways. The panel listens to the view model's PropertyChanged only while it is in the visual tree,
 * and rebinds when the data context changes. Model changes are copied into the picker, and picker
 * changes go back through SetSlideBackgroundColor.
 */
using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Properties;

public partial class SlideBackgroundPanel : UserControl
{
    private ViewModels.Project.ProjectViewModel? _project;
    /// <summary>
    /// Set only while SyncColor writes the picker, so OnColorChanged does not send that change back
    /// to the model.
    /// </summary>
    private bool _updating;
    private bool _attached;
    private readonly ColorPicker _picker;

    public SlideBackgroundPanel()
    {
        InitializeComponent();
        _picker = this.FindControl<ColorPicker>("BackgroundColorPicker")!;
        _picker.ColorChanged += OnColorChanged;
        AttachedToVisualTree += (_, _) => { _attached = true; BindProject(); };
        DetachedFromVisualTree += (_, _) => { _attached = false; UnbindProject(); };
        // Data context changes made before attachment are skipped, because attaching binds anyway.
        DataContextChanged += (_, _) => { if (_attached) BindProject(); };
    }

    private void BindProject()
    {
        // Unbinding first means the handler is never added twice to a project.
        UnbindProject();
        _project = DataContext as ViewModels.Project.ProjectViewModel;
        if (_project is not null)
        {
            _project.PropertyChanged += OnProjectChanged;
        }

        SyncColor();
    }

    private void UnbindProject()
    {
        if (_project is not null)
        {
            _project.PropertyChanged -= OnProjectChanged;
        }

        _project = null;
    }

    private void OnProjectChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null or empty name means all properties changed, so those also trigger a resync.
        if (e.PropertyName is nameof(ViewModels.Project.ProjectViewModel.CurrentSlideBackgroundColor)
                            or null or "")
        {
            SyncColor();
        }
    }

    private void SyncColor()
    {
        if (_project is null)
        {
            return;
        }

        Domain.ColorRgba c = _project.CurrentSlideBackgroundColor;
        _updating = true;
        try
        {
            // The picker takes alpha first, while the domain color holds it last.
            _picker.Color = Avalonia.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        finally
        {
            _updating = false;
        }
    }

    private void OnColorChanged(object? sender, ColorChangedEventArgs e)
    {
        if (_updating || _project is null)
        {
            return;
        }

        Avalonia.Media.Color c = e.NewColor;
        _project.SetSlideBackgroundColor(new Domain.ColorRgba(c.R, c.G, c.B, c.A));
    }
}
