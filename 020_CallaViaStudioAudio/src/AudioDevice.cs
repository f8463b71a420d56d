using System;
using System.Collections.Generic;
using System.Linq;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Audio
{
    /// <summary>
    /// Represents an audio device, including its name, path, and capabilities.
    /// </summary>
    public class AudioDevice
    {
        /// <summary>
        /// Gets or sets the name of the audio device.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the system path of the audio device.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this device is an input (recording) device.
        /// </summary>
        public bool IsInput { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this device is the default device on the system.
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// Gets a list of audio formats supported by the device.
        /// </summary>
        public List<AudioFormat> AvailableFormats { get; set; } = new List<AudioFormat>();

        /// <summary>
        /// Gets a list of available options for the device (e.g., specific configuration parameters).
        /// </summary>
        public List<Dictionary<string, string>> AvailableOptions { get; set; } = new List<Dictionary<string, string>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioDevice"/> class.
        /// </summary>
        public AudioDevice()
        {
            // Both strings start empty, so neither is null on a new device and ToString returns ""
            // until Name is set.
            Name = Path = string.Empty;
        }

        /// <summary>
        /// Returns the name of the audio device.
        /// </summary>
        /// <returns>The device name.</returns>
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Uniquely identifies an audio endpoint and its capture semantics.
    /// Display-name matching is forbidden because device names can change or
    /// collide across capture APIs.
    /// </summary>
    /// <param name="endpointId">
    /// An exact non-empty opaque endpoint ID. <see cref="SystemExcludingSelfEndpointId"/>
    /// is reserved for <see cref="AudioEndpointCaptureKind.SystemExcludingSelf"/>.
    /// </param>
    /// <param name="captureKind">The operating-system capture path.</param>
    public readonly record struct AudioEndpointIdentity
    {
        /// <summary>Reserved endpoint ID for Windows system capture with exclusion.</summary>
        public const string SystemExcludingSelfEndpointId = "<system-excluding-self>";

        /// <summary>
        /// Gets the Windows system / exclude-self endpoint identity.
        /// </summary>
        public static AudioEndpointIdentity SystemExcludingSelf { get; } =
            new AudioEndpointIdentity(
                SystemExcludingSelfEndpointId,
                AudioEndpointCaptureKind.SystemExcludingSelf);

        /// <summary>
        /// Identities built here have a process ID and creation ticks of 0. Record equality
        /// includes those fields, so such an identity never equals one made by
        /// ForApplicationInstance.
        /// </summary>
        public AudioEndpointIdentity(string endpointId, AudioEndpointCaptureKind captureKind)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
            // Rejects values cast from integers that the enum does not declare.
            if (!Enum.IsDefined(captureKind))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(captureKind),
                    captureKind,
                    "Audio endpoint capture kind is not defined.");
            }

            // The reserved ID is valid only with SystemExcludingSelf, and SystemExcludingSelf is
            // valid only with the reserved ID. This check runs before any path normalization.
            ThrowIfSystemPairingInvalid(endpointId, captureKind, nameof(endpointId));

            // Only application paths are normalized. Other endpoint IDs are opaque and kept
            // exactly as given, because record equality compares them ordinally.
            EndpointId = captureKind == AudioEndpointCaptureKind.Application
                ? NormalizeApplicationPath(endpointId)
                : endpointId;
            CaptureKind = captureKind;
        }

        /// <summary>Gets the exact endpoint ID.</summary>
        public string EndpointId { get; }

        /// <summary>Gets the WASAPI endpoint or application capture implementation.</summary>
        public AudioEndpointCaptureKind CaptureKind { get; }

        /// <summary>
        /// Gets the concrete process ID for one application-capture instance.
        /// Coordinators may use this only to give every running instance its own channel.
        /// </summary>
        public int ApplicationProcessId { get; private init; }

        /// <summary>
        /// Gets the process creation timestamp, guarding against PID reuse by another image.
        /// </summary>
        public long ApplicationCreationTimeUtcTicks { get; private init; }

        /// <summary>
        /// Creates the stable public channel identity for every running instance of one executable.
        /// </summary>
        public static AudioEndpointIdentity ForApplicationInstance(
            string executablePath,
            int processId,
            long creationTimeUtcTicks)
        {
            // Both values must be positive. The constructor then validates the path before the
            // init-only fields are set.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(processId);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(creationTimeUtcTicks);

            return new AudioEndpointIdentity(
                    executablePath,
                    AudioEndpointCaptureKind.Application)
                {
                    ApplicationProcessId = processId,
                    ApplicationCreationTimeUtcTicks = creationTimeUtcTicks
                };
        }

        /// <summary>
        /// Rejects incomplete identities, including default structs created via <c>new()</c>.
        /// </summary>
        public static void ThrowIfInvalid(
            AudioEndpointIdentity identity,
            [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(identity))] string? parameterName = null)
        {
            // A default struct has a null EndpointId and fails here.
            if (string.IsNullOrWhiteSpace(identity.EndpointId))
            {
                throw new ArgumentException(
                    "An exact non-empty audio endpoint ID is required.",
                    parameterName);
            }

            if (!Enum.IsDefined(identity.CaptureKind))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    identity.CaptureKind,
                    "Audio endpoint capture kind is not defined.");
            }

            ThrowIfSystemPairingInvalid(
                identity.EndpointId,
                identity.CaptureKind,
                parameterName);

            // Called only for its validation. The stored ID is already normalized, and normalizing
            // it again gives the same string.
            if (identity.CaptureKind == AudioEndpointCaptureKind.Application)
            {
                NormalizeApplicationPath(identity.EndpointId);
            }
        }

        /// <summary>
        /// Accepts only a full Windows path and returns it in one form, so that equal executables
        /// give equal identities. Forward slashes become backslashes, so "c:/Apps/x.exe" becomes
        /// "C:\APPS\X.EXE".
        /// </summary>
        private static string NormalizeApplicationPath(string path)
        {
            string normalized = path.Replace('/', '\\');
            // Length must exceed 3, so a bare "C:\" with nothing after the root is rejected.
            bool hasDriveRoot =
                normalized.Length > 3 &&
                char.IsAsciiLetter(normalized[0]) &&
                normalized[1] == ':' &&
                normalized[2] == '\\';
            bool isUncExecutable = normalized.StartsWith(@"\\", StringComparison.Ordinal);
            string remainder = hasDriveRoot
                ? normalized[3..]
                : isUncExecutable
                    ? normalized[2..]
                    : normalized;
            // Empty segments are rejected, which rules out a trailing separator and doubled
            // backslashes. "." and ".." are rejected so one file cannot have two spellings. ':' is
            // rejected in any segment past the drive root.
            string[] parts = remainder.Split('\\');
            bool hasInvalidSegment = parts.Any(part =>
                string.IsNullOrWhiteSpace(part) ||
                part is "." or ".." ||
                part.Any(c => char.IsControl(c) || c is '"' or '*' or ':' or '<' or '>' or '?' or '|'));

            // A UNC path needs at least a server, a share and a file, as in \\server\share\x.exe.
            // Relative paths are always rejected.
            if ((!hasDriveRoot && !isUncExecutable) ||
                (isUncExecutable && parts.Length < 3) ||
                hasInvalidSegment)
            {
                throw new ArgumentException(
                    "Application capture requires a canonical full Windows executable path.",
                    nameof(path));
            }

            // Windows identifies file paths case-insensitively.
            return normalized.ToUpperInvariant();
        }

        private static void ThrowIfSystemPairingInvalid(
            string endpointId,
            AudioEndpointCaptureKind captureKind,
            string? parameterName)
        {
            bool isSystem = captureKind == AudioEndpointCaptureKind.SystemExcludingSelf;
            bool hasReservedId = string.Equals(
                endpointId,
                SystemExcludingSelfEndpointId,
                StringComparison.Ordinal);

            if (isSystem != hasReservedId)
            {
                throw new ArgumentException(
                    $"Capture kind {captureKind} and endpoint '{endpointId}' do not form a valid identity: {AudioEndpointCaptureKind.SystemExcludingSelf} uses exactly '{SystemExcludingSelfEndpointId}'.",
                    parameterName);
            }
        }
    }

    /// <summary>
    /// Fader scale for audio mixers: a normalized position <c>p</c> maps to
    /// <c>-102 * 17^-p + 6</c> dB, spanning -96 dB at the bottom to 0 dB at the top.
    /// Position 0 is exact silence.
    /// </summary>
    public static class AudioFaderScale
    {
        private const double LogOffsetDb = 6d;
        private const double LogRangeDb = 96d;
        private const double LogOffsetValue = -0.7781512503836436;
        private const double LogRangeValue = -2.0086001717619175;

        /// <summary>
        /// The linear gain at -96 dB; gains at or below it map to the silent fader position.
        /// </summary>
        public const double SilenceLinearGainThreshold = 1.584893192461114e-5;

        /// <summary>
        /// Maps a 0..1 normalized (perceptual) slider position to a 0..1 linear sample gain.
        /// </summary>
        public static double PositionToLinearGain(double position)
        {
            ValidateUnitInterval(position, nameof(position));

            // After validation only 0 reaches here. It returns exact silence instead of the
            // curve's -96 dB gain.
            if (position <= 0.0)
            {
                return 0.0;
            }

            // Returns exactly 1 instead of a power result that may differ slightly from 1.
            if (position >= 1.0)
            {
                return 1.0;
            }

            // For example, p = 0.5 gives 17^-0.5 ≈ 0.2425, so dB ≈ -18.74 and the gain is about
            // 0.1156.
            double dB = -102.0 * Math.Pow(17.0, -position) + LogOffsetDb;
            return Math.Pow(10.0, dB / 20.0);
        }

        /// <summary>
        /// Maps a 0..1 linear sample gain back to the normalized (perceptual) slider position.
        /// </summary>
        public static double LinearGainToPosition(double linearGain)
        {
            ValidateUnitInterval(linearGain, nameof(linearGain));

            // This is 10^(-96/20), the gain the curve gives at position 0. Gains at or below it
            // therefore map back to position 0.
            if (linearGain <= SilenceLinearGainThreshold)
            {
                return 0.0;
            }

            if (linearGain >= 1.0)
            {
                return 1.0;
            }

            double logGain = Math.Log10(linearGain);
            double numerator = -(20.0 * logGain) + LogOffsetDb;
            // Inverts the curve as p = (log10(102) - log10(6 - dB)) / log10(17). For example, gain
            // 0.5 is about -6.02 dB, giving p ≈ (2.0086 - 1.0799) / 1.2304 ≈ 0.755.
            return (-Math.Log10(numerator) + 2.0086001717619175) / 1.2304489213782739;
        }

        private static void ValidateUnitInterval(double value, string parameterName)
        {
            // The explicit finite check rejects NaN, which the range comparisons alone would let
            // through.
            if (!double.IsFinite(value) || value < 0.0 || value > 1.0)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Audio fader values must be finite and between 0 and 1.");
            }
        }
    }

    /// <summary>
    /// Represents the audio format specifications, including sample rate, channels, and sample format.
    /// </summary>
    public class AudioFormat
    {
        /// <summary>
        /// Gets or sets the sample rate in Hz (e.g., 44100, 48000).
        /// </summary>
        public int SampleRate { get; set; }

        /// <summary>
        /// Gets or sets the number of audio channels (e.g., 1 for mono, 2 for stereo).
        /// </summary>
        public int Channels { get; set; }

        /// <summary>
        /// Gets or sets the sample format of the audio data.
        /// </summary>
        public AVSampleFormat SampleFormat { get; set; } = AVSampleFormat.AV_SAMPLE_FMT_NONE;

        /// <inheritdoc/>
        public override bool Equals(object? obj)
        {
            // Equality is by value. Changing a property after the format is placed in a hash-based
            // collection breaks lookups for it.
            if (obj is not AudioFormat other)
                return false;

            return SampleRate == other.SampleRate &&
                   Channels == other.Channels &&
                   SampleFormat == other.SampleFormat;
        }

        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(SampleRate, Channels, SampleFormat);
    }
}
