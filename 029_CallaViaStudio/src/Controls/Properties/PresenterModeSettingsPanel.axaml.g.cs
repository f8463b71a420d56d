#pragma warning disable 1591

namespace CallaVia.Studio.Controls.Properties {
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Markup.Xaml;
    using Avalonia.Media;
    using Avalonia.Styling;
    
    
    public sealed class PresenterModeSettingsPanel : CallaVia.Studio.Controls.Properties.ProjectSettingsPanel {
        public PresenterModeSettingsPanel() : 
                base(CallaVia.Studio.Controls.Properties.ProjectSettingsSection.PresenterMode) {
        }
    }
}
