/*
 * Stores two converter instances in this panel's resources under string keys, so they can be
 * looked up by those keys.
 */
using Avalonia;
using Avalonia.Controls;
using CallaVia.Studio.Converters;

namespace CallaVia.Studio.Controls.Audio;

public partial class AudioFiltersPanel : UserControl
{
    private void AddConverterResources()
    {
        // Assigning through the indexer replaces any entry already stored under the same key.
        Resources["DenoiseBackendDisplayConverter"] = new DenoiseBackendDisplayConverter();
        Resources["SidechainSelectionConverter"] = new SidechainSelectionConverter();
    }
}
