/*
 * Wraps one audio track of the parent record settings for binding and keeps no state beyond the
 * track index. Every read and write goes to the parent, and AudioTrackNumber, AudioTrackName and
 * SelectedLanguage are aliases used by the recording page's track row.
 */
namespace CallaVia.Studio.ViewModels
{
    using System.Collections.ObjectModel;

    /// <summary>View model item for a single audio track's metadata.</summary>
    public sealed class AudioTrackMetadataItem : BaseViewModel
    {
        private readonly RecordSettingsViewModel _parent;
        private readonly int _trackIndex;

        public AudioTrackMetadataItem(int trackIndex, RecordSettingsViewModel parent)
        {
            _trackIndex = trackIndex;
            _parent = parent;
        }

        /// <summary>
        /// The zero-based index is shown one-based, so track index 0 displays as 1.
        /// </summary>
        public int DisplayIndex => _trackIndex + 1;

        public string Name
        {
            get => _parent.GetTrackName(_trackIndex);
            set
            {
                // A null name is stored as an empty string.
                _parent.SetTrackName(_trackIndex, value ?? string.Empty);
                OnPropertyChanged();
            }
        }

        public string Language
        {
            // A null or empty stored language reads as "und", and writing null stores "und".
            get => _parent.GetTrackLanguage(_trackIndex) is { Length: > 0 } lang ? lang : "und";
            set
            {
                _parent.SetTrackLanguage(_trackIndex, value ?? "und");
                OnPropertyChanged();
            }
        }

        /// <summary>The names the recording page's track row binds.</summary>
        public int AudioTrackNumber => DisplayIndex;

        public string AudioTrackName
        {
            get => Name;
            set => Name = value;
        }

        public string SelectedLanguage
        {
            get => Language;
            set => Language = value;
        }

        /// <summary>Common ISO 639 language codes with "und" for undetermined.</summary>
        public static ObservableCollection<string> LanguageOptions { get; } = new ObservableCollection<string>
        {
            "und",
            "eng",
            "rus",
            "spa",
            "fra",
            "deu",
            "ita",
            "por",
            "jpn",
            "kor",
            "zho",
        };
    }
}
