/*
 * Exposes four gesture options stored in the shared AppSettings. Reads and writes go straight to
 * AppSettings, and this view model relays its PropertyChanged events under the matching property
 * names, so a change made elsewhere also updates bound views.
 */
using System;
using System.ComponentModel;

namespace CallaVia.Studio.ViewModels;

public sealed class GestureSettingsViewModel : BaseViewModel
{
    private readonly Services.AppSettings _appSettings;

    public GestureSettingsViewModel(Services.AppSettings appSettings)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        // This subscription is the only way these properties raise notifications; the setters
        // below never call OnPropertyChanged.
        _appSettings.PropertyChanged += OnAppSettingsPropertyChanged;
    }

    public bool EnableSelectionPinchGesture
    {
        get => _appSettings.EnableSelectionPinchGesture;
        set
        {
            // Skips the write when the stored value already matches, so an unchanged value is not
            // written back.
            if (_appSettings.EnableSelectionPinchGesture == value)
            {
                return;
            }

            _appSettings.EnableSelectionPinchGesture = value;
        }
    }

    public bool EnableTwoFingerSwipeNavigation
    {
        get => _appSettings.EnableTwoFingerSwipeNavigation;
        set
        {
            if (_appSettings.EnableTwoFingerSwipeNavigation == value)
            {
                return;
            }

            _appSettings.EnableTwoFingerSwipeNavigation = value;
        }
    }

    public bool EnableTwoFingerRotationGesture
    {
        get => _appSettings.EnableTwoFingerRotationGesture;
        set
        {
            if (_appSettings.EnableTwoFingerRotationGesture == value)
            {
                return;
            }

            _appSettings.EnableTwoFingerRotationGesture = value;
        }
    }

    public bool EnableTouchMenuTestShortcuts
    {
        get => _appSettings.EnableTouchMenuTestShortcuts;
        // Unlike the three options above, this setter writes without comparing first.
        set => _appSettings.EnableTouchMenuTestShortcuts = value;
    }

    private void OnAppSettingsPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // Each AppSettings name maps to the property of the same name here. Names not listed
        // produce no notification.
        switch (eventArgs.PropertyName)
        {
            case nameof(Services.AppSettings.EnableSelectionPinchGesture):
                OnPropertyChanged(nameof(EnableSelectionPinchGesture));
                break;
            case nameof(Services.AppSettings.EnableTwoFingerSwipeNavigation):
                OnPropertyChanged(nameof(EnableTwoFingerSwipeNavigation));
                break;
            case nameof(Services.AppSettings.EnableTwoFingerRotationGesture):
                OnPropertyChanged(nameof(EnableTwoFingerRotationGesture));
                break;
            case nameof(Services.AppSettings.EnableTouchMenuTestShortcuts):
                OnPropertyChanged(nameof(EnableTouchMenuTestShortcuts));
                break;
        }
    }
}
