/*
 * Edits browser elements in the properties panel. Address is read from the single BrowserViewModel
 * given to SetBrowser but written to the view model of every selected browser. SetBrowser raises
 * change notifications for Address and IsSupported, because both are derived from
 * BrowserViewModel.
 */
using CallaVia.Studio.ViewModels;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace CallaVia.Studio.Controls.Properties
{
    public class BrowserPropertiesViewModel : CommonElementPropertiesViewModel
    {
        private BrowserViewModel? _browserViewModel;
        public BrowserViewModel? BrowserViewModel
        {
            get => _browserViewModel;
            set => SetProperty(ref _browserViewModel, value);
        }

        public string Address
        {
            // Reflects only the view model passed to SetBrowser; it is empty when none is set.
            get => BrowserViewModel?.Address ?? string.Empty;
            set
            {
                // The write reaches all selected browsers, not only the one shown; if none match,
                // nothing changes but the notification still fires.
                foreach (var browserVm in GetSelectedBrowserViewModels())
                {
                    browserVm.Address = value;
                }
                OnPropertyChanged();
            }
        }

        public bool IsSupported => BrowserViewModel?.IsSupported ?? false;

        public void SetBrowser(BrowserViewModel browserViewModel)
        {
            BrowserViewModel = browserViewModel;
            OnPropertyChanged(nameof(Address));
            OnPropertyChanged(nameof(IsSupported));
        }

        private IEnumerable<BrowserViewModel> GetSelectedBrowserViewModels()
        {
            // Selected elements that are not ControlElements, whose child is not a BrowserView, or
            // whose DataContext is another type are skipped.
            return SelectedElements
                .OfType<ControlElement>()
                .Select(ce => ce.GetControl())
                .OfType<BrowserView>()
                .Select(view => view.DataContext)
                .OfType<BrowserViewModel>();
        }
    }
}
