using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Controls.Audio;

/// <summary>
/// Base of the panel's bindable filter controls: SetField raises PropertyChanged for a real change,
/// and OnChanged tells listeners that the control's settings as a whole changed.
/// </summary>
public abstract class NotifyBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? Changed;

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    protected void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
