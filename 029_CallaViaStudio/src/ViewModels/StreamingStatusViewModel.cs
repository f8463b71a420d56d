using System.ComponentModel;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Engine;

namespace CallaVia.Studio.ViewModels;

/// <summary>
/// Live-stream state for the toolbar, the status bar and the streaming settings page; the
/// recording service moves it through connecting, streaming, stopped and failed.
/// </summary>
public class StreamingStatusViewModel : INotifyPropertyChanged
{
    private StreamingStatus _status = StreamingStatus.Stopped;
    private bool _isChangingState;
    private bool _isActive;
    private string _streamUrl = string.Empty;
    private string _lastErrorText = string.Empty;
    private Exception? _failure;
    private DateTime? _startedAtUtc;

    public StreamingStatus Status
    {
        get => _status;
        private set
        {
            if (_status == value) return;
            _status = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsStreaming));
            OnPropertyChanged(nameof(IsLive));
            OnPropertyChanged(nameof(Duration));
        }
    }

    public bool IsStreaming => _status is StreamingStatus.Streaming or StreamingStatus.Reconnecting;

    /// <summary>The toolbar's "on air" look: streaming, or connecting towards it.</summary>
    public bool IsLive => IsStreaming || _status == StreamingStatus.Connecting;

    /// <summary>Set by the recording service around a start or stop, for the spinner.</summary>
    public bool IsChangingState
    {
        get => _isChangingState;
        set => SetField(ref _isChangingState, value);
    }

    /// <summary>True while the engine's streaming output is running.</summary>
    public bool IsActive
    {
        get => _isActive;
        set => SetField(ref _isActive, value);
    }

    public string StreamUrl
    {
        get => _streamUrl;
        set => SetField(ref _streamUrl, value ?? string.Empty);
    }

    /// <summary>Time on air since the stream went live; zero when it is not.</summary>
    public TimeSpan Duration => IsStreaming && _startedAtUtc is { } started ? DateTime.UtcNow - started : TimeSpan.Zero;

    /// <summary>The last failure; setting one puts the status into Error.</summary>
    public Exception? Failure
    {
        get => _failure;
        set
        {
            if (ReferenceEquals(_failure, value)) return;
            _failure = value;
            OnPropertyChanged();
            if (value is not null) SetFailure(value);
        }
    }

    /// <summary>Raw text of the last error; kept when the status is reset.</summary>
    public string LastErrorText
    {
        get => _lastErrorText;
        private set
        {
            if (_lastErrorText == value) return;
            _lastErrorText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasErrorDetails));
        }
    }

    public bool HasErrorDetails => !string.IsNullOrEmpty(_lastErrorText);

    public void MarkConnecting() => Status = StreamingStatus.Connecting;

    public void MarkStreaming()
    {
        _startedAtUtc = DateTime.UtcNow;
        Status = StreamingStatus.Streaming;
    }

    /// <summary>The stream is live at <paramref name="publicEndpoint"/>.</summary>
    public void BeginStream(string publicEndpoint)
    {
        StreamUrl = publicEndpoint;
        MarkStreaming();
    }

    public void MarkStopped()
    {
        _startedAtUtc = null;
        IsActive = false;
        Status = StreamingStatus.Stopped;
    }

    public void SetFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (!ReferenceEquals(_failure, exception))
        {
            _failure = exception;
            OnPropertyChanged(nameof(Failure));
        }
        _startedAtUtc = null;
        LastErrorText = exception.Message;
        IsChangingState = false;
        Status = StreamingStatus.Error;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(propertyName);
    }
}
