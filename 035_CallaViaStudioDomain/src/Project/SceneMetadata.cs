using System.ComponentModel;
using System.Runtime.CompilerServices;
using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Domain.Project;

/// <summary>
/// Meta settings specific to scene such as transition and background.
/// </summary>
public class SceneMetadata : INotifyPropertyChanged
{
    private ResourceReference? _backgroundResource;
    private SceneTransitionSettings? _transition;
    private SceneSpeakerSettings? _speaker;

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// New scenes start with a black background; null is a separate allowed value.
    /// </summary>
    private ColorRgba? _backgroundColor = ColorRgba.Black;

    /// <summary>
    /// Gets or sets the scene title.
    /// </summary>
    public string Title
    {
        get => _title;
        set
        {
            if (string.Equals(_title, value, StringComparison.Ordinal))
            {
                return;
            }

            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    /// <summary>
    /// Restores transaction-owned metadata without running deferred presentation side effects.
    /// </summary>
    internal void RestoreTitleAfterFailedPublication(
        string expected,
        string previous,
        List<Exception> errors)
    {
        // The title is reverted only if it still holds the value the failed publication set, so a
        // later edit by someone else is kept.
        if (string.Equals(_title, expected, StringComparison.Ordinal))
        {
            _title = previous;
        }

        // The change notice is sent even when the title was kept, and handler failures are
        // collected so all handlers run.
        foreach (PropertyChangedEventHandler handler in PropertyChanged?.GetInvocationList() ??
                                                        Array.Empty<Delegate>())
        {
            try
            {
                handler(this, new PropertyChangedEventArgs(nameof(Title)));
            }
            catch (Exception exception)
            {
                errors.Add(exception);
            }
        }
    }

    /// <summary>
    /// Gets or sets the scene's unique identifier.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Gets or sets the speaker settings for the scene.
    /// </summary>
    public SceneSpeakerSettings? Speaker
    {
        get => _speaker;
        set
        {
            if (_speaker == value)
            {
                return;
            }

            // Speaker settings are fitted to the current size before being stored.
            value?.ToBounds(_size);
            _speaker = value;
            OnPropertyChanged(nameof(Speaker));
        }
    }

    /// <summary>
    /// Gets or sets the transition effect for scene.
    /// </summary>
    public SceneTransitionSettings? Transition
    {
        get => _transition;
        set
        {
            if (_transition == value)
            {
                return;
            }

            _transition = value;
            OnPropertyChanged(nameof(Transition));
        }
    }

    /// <summary>
    /// Gets or sets the background image resource.
    /// </summary>
    public ResourceReference? BackgroundResource
    {
        get => _backgroundResource;
        set
        {
            if (Equals(_backgroundResource, value))
            {
                return;
            }

            _backgroundResource = value;
            OnPropertyChanged(nameof(BackgroundResource));
        }
    }

    /// <summary>
    /// Gets or sets the background color (RGBA).Default is Black.
    /// </summary>
    public ColorRgba? BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            if (_backgroundColor == value)
            {
                return;
            }

            _backgroundColor = value;
            OnPropertyChanged(nameof(BackgroundColor));
        }
    }

    /// <summary>
    /// Gets or sets the text content from speaker who are presenting on this scene.
    /// </summary>
    public string TeleprompterText
    {
        get => _teleprompterText;
        set
        {
            if (string.Equals(_teleprompterText, value, StringComparison.Ordinal))
            {
                return;
            }

            _teleprompterText = value;
            OnPropertyChanged(nameof(TeleprompterText));
        }
    }

    /// <summary>
    /// Gets or sets the width and height of scene.
    /// </summary>
    public Size2D Size
    {
        get => _size;
        set
        {
            if (_size == value)
            {
                return;
            }

            // The speaker is refitted to the new size before it is stored, so handlers see
            // consistent bounds.
            _speaker?.ToBounds(value);
            _size = value;
            OnPropertyChanged(nameof(Size));
        }
    }

    /// <summary>
    /// Default size is 1920 by 1080.
    /// </summary>
    private Size2D _size = new Size2D(1920.0, 1080.0);
    private string _title = string.Empty;
    private string _teleprompterText = string.Empty;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
