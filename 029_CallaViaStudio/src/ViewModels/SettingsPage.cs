/*
 * Pairs a display name and icon with a settings page's view-model.
 */
using Material.Icons;

namespace CallaVia.Studio.ViewModels;

public record SettingsPage(string Name, MaterialIconKind Icon, object ViewModel)
{
    public override string ToString() => Name;
}
