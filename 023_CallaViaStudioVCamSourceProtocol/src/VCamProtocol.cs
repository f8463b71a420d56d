/*
 * Holds the names, paths and constants that a virtual-camera writer and its readers must agree on.
 * These cover the control-block identity and versions, the log file locations, and the files and
 * named kernel objects under a shared data directory. Channel-free members serve one default
 * camera. The ...For methods build per-channel variants by appending a channel id, which
 * SanitizeChannelId derives from a friendly name so that each name gets a distinct, file-safe
 * suffix.
 */
namespace CallaVia.Studio.VCamSource.Protocol
{
    using System;
    using System.IO;
    using System.Text;
    using System.Security.Cryptography;
    using System.Security.Principal;

    public static class VCamProtocol
    {
        public const string VCamSourceClsid = "69e48efc-0bd6-46e2-8142-ace37695e6ed";
        public const string FrameReadyEventName = @"Global\CallaViaVCam_FrameReady";
        public const string SharedTextureName = @"Global\VLVCam_tex";
        public const string DefaultChannelId = "main";

        /// <summary>Fourcc 'VLVC' = 0x43564C56 little-endian.</summary>
        public const uint Magic = 0x43564C56;
        /// <summary>
        /// v4 adds out-of-band composite metadata publication while preserving all v1-v3
        /// field offsets. Existing writer/reader users can migrate at different times.
        /// </summary>
        public const uint Version = 4;
        /// <summary>Frame metadata ABI carried by version 4 and later writers.</summary>
        public const uint FrameMetadataPublicationFlag = 1;
        /// <summary>Oldest reader still permitted to rely on v1-v3 field offsets.</summary>
        public const uint MinReaderVersion = 2;

        // ── Global paths (legacy, kept for reference) ────────────────
        public static string ControlFilePath => Path.Combine(VCamDir, "control.bin");

        public static string LogsDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CallaVia",
            "Studio",
            "Logs");

        public static string LogFilePath => Path.Combine(LogsDirectory, "vcam-fs.log");

        /// <summary>
        /// On Windows the identity is the current user's SID string, falling back to the user name
        /// when no SID is available. Elsewhere it is the user name, so each identity gets its own
        /// host log file.
        /// </summary>
        public static string HostLogFilePath
        {
            get
            {
                string identity = Environment.UserName;
                if (OperatingSystem.IsWindows())
                {
                    using WindowsIdentity current = WindowsIdentity.GetCurrent();
                    identity = current.User?.Value ?? identity;
                }
                return HostLogFilePathForUser(identity);
            }
        }

        /// <summary>
        /// The identity is hashed with SHA-256 and written as 64 lowercase hex digits, so the file
        /// name has a fixed length and carries no raw user name or SID.
        /// </summary>
        internal static string HostLogFilePathForUser(string identity)
            => Path.Combine(
                LogsDirectory,
                $"vcam-host-{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))}.log");
        public static string PixelsFilePath => Path.Combine(VCamDir, "pixels.bin");
        public static string MetadataFilePath => Path.Combine(VCamDir, "frames.bin");
        public static string WriterLockFilePath => Path.Combine(VCamDir, "writer.lock");
        public static string VCamDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"CallaVia\Studio\Camera");

        // ── Per-channel paths: sanitize(friendlyName) + "_" + ──
        // FNV-1a 32-bit hash of the raw UTF-16 name.  This prevents
        // names that normalize to the same segment from sharing files.
        public static string SanitizeChannelId(string friendlyName)
        {
            if (string.IsNullOrWhiteSpace(friendlyName))
                return DefaultChannelId;
            var sb = new StringBuilder(friendlyName.Length + 9);
            foreach (char c in friendlyName)
                sb.Append(char.IsAsciiLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
            string normalized = sb.ToString().Trim('_');
            if (normalized.Length == 0)
                normalized = "cam";
            // Caps the readable part at 40 characters, so ids are at most 49 characters long
            // including the underscore and hash.
            if (normalized.Length > 40)
                normalized = normalized[..40];
            // The hash covers the original name rather than the normalized text, so "A B" and
            // "a_b" get different suffixes even though both normalize to "a_b".
            return $"{normalized}_{Fnv1a32(friendlyName):x8}";
        }

        private static uint Fnv1a32(string s)
        {
            const uint FnvOffset = 2166136261;
            const uint FnvPrime = 16777619;
            uint hash = FnvOffset;
            foreach (char c in s)
            {
                // Each UTF-16 char is fed as its low byte and then its high byte, which is its
                // little-endian UTF-16 encoding. The multiply relies on uint arithmetic wrapping
                // modulo 2^32.
                hash = (hash ^ (byte)(c & 0xFF)) * FnvPrime;
                hash = (hash ^ (byte)(c >> 8)) * FnvPrime;
            }
            return hash;
        }

        public static string ControlFilePathFor(string channelId) =>
            Path.Combine(VCamDir, $"control_{channelId}.bin");

        public static string PixelsFilePathFor(string channelId) =>
            Path.Combine(VCamDir, $"pixels_{channelId}.bin");

        public static string MetadataFilePathFor(string channelId) =>
            Path.Combine(VCamDir, $"frames_{channelId}.bin");

        public static string WriterLockFilePathFor(string channelId) =>
            Path.Combine(VCamDir, $"writer_{channelId}.lock");

        public static string FrameReadyEventNameFor(string channelId) =>
            $@"Global\CallaViaVCam_FrameReady_{channelId}";

        public static string SharedTextureNameFor(string channelId) =>
            $@"Global\VLVCam_tex_{channelId}";
    }
}
