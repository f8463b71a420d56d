/*
 * Resolves and validates an isolated local Sync test profile and creates one on request.
 * ResolveProfile derives a profile directory under application data, with an optional per-GUID
 * subfolder, plus instance and pipe names from a hash of that path. Validate checks that the auth
 * and cloud endpoints are loopback HTTPS. LocalSyncTestProfile supplies paths and token stores
 * under the data root. LocalSyncTestProfileInitializer creates a fresh named profile, writes its
 * settings while holding the profile's single-instance lease, and prints a JSON description to
 * standard output.
 */
using System.Text.Json;
using CallaVia.Studio.Startup;

namespace CallaVia.Studio.Services;

/// <summary>Captures startup launch environment before compatibility cleanup may remove it.</summary>
internal static class LocalSyncTestLaunch
{
    internal const string EnvironmentVariable = "CALLAVIA_LOCAL_SYNC_TEST";
    internal const string BuildMetadataName = "CallaVia.LocalSyncTestBuild";
    internal const string OptimizedBuildMetadataName = "CallaVia.OptimizedLocalTestBuild";
    internal const string ProfileVariable = "CALLAVIA_LOCAL_SYNC_TEST_PROFILE";
    /// <summary>
    /// Lazy, so the profile is captured once per process on first access and every later read
    /// returns the same instance.
    /// </summary>
    private static readonly Lazy<LocalSyncTestProfile> Launch =
        new(CaptureLaunch);
    internal static bool IsEnabled => Profile.Enabled;
    internal static LocalSyncTestProfile Profile => Launch.Value;
    internal static string? DataRoot => Profile.DataRoot;

    private static LocalSyncTestProfile CaptureLaunch() => LocalSyncTestProfile.Disabled;

    internal static LocalSyncTestProfile ResolveProfile(
        bool enabled, string? applicationData, string? profileId, bool windows)
    {
        if (!enabled)
            return LocalSyncTestProfile.Disabled;
        // The root must be fully qualified so the profile cannot resolve relative to the working
        // directory.
        if (string.IsNullOrWhiteSpace(applicationData) || !Path.IsPathFullyQualified(applicationData))
            throw new InvalidOperationException(
                "Local test application data requires an absolute directory.");
        var directory = Path.Combine(applicationData, "CallaVia", "Studio", "LocalSyncTest");
        if (profileId is not null)
        {
            // Only the 32-hex-digit N form is accepted, and the parsed value is re-formatted so
            // the folder name is canonical lowercase.
            if (!Guid.TryParseExact(profileId, "N", out var value))
                throw new InvalidOperationException(
                    "Local test profile requires a GUID in N format.");
            directory = Path.Combine(directory, "Profiles", value.ToString("N"));
        }
        directory = Path.GetFullPath(directory);
        // On Windows the path is upper-cased before hashing, so paths that differ only in letter
        // case yield the same names.
        var comparable = windows ? directory.ToUpperInvariant() : directory;
        // The first 12 bytes of SHA-256 become 24 lowercase hex characters. The instance name and
        // the pipe name share them, so both follow the directory.
        var digest = Convert.ToHexStringLower(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes(comparable))[..12]);
        return new LocalSyncTestProfile(
            true,
            directory,
            (windows ? "Local\\" : "") + "CallaVia.Test." + digest,
            "CallaVia.Test.FileOpen." + digest);
    }

    internal static bool Validate(
        string flag, string authority, string cloud, string clientId)
    {
        // Any flag other than exactly "1" means the test launch is off, and nothing else is
        // checked. Once the flag is on, a bad endpoint or client id throws rather than returning
        // false.
        if (flag != "1") return false;
        RequireLoopbackHttps(authority, "CALLAVIA_AUTH_AUTHORITY");
        RequireLoopbackHttps(cloud, "CALLAVIA_CLOUD_SYNC_BASE_URL");
        if (clientId != "vl41-studio")
            throw new InvalidOperationException(
                "Local Sync test launch requires the vl41-studio Auth client.");
        return true;
    }

    private static void RequireLoopbackHttps(string value, string variable)
    {
        // Besides the scheme and loopback host checks, URLs carrying user info are rejected.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsLoopback
            || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException(
                variable + " must be an absolute loopback HTTPS URL for local Sync testing.");
    }
}

/// <summary>Immutable per-process local test launch profile.</summary>
internal sealed record LocalSyncTestProfile(
    bool Enabled, string DataRoot, string InstanceName, string PipeName)
{
    internal static LocalSyncTestProfile Disabled { get; } = new(false, "", null!, null!);

    internal string? DiscoveryPath => Enabled
        ? Path.Combine(DataRoot, "mcp.json") : null;
    internal string? TempDirectory => Enabled
        ? Path.Combine(DataRoot, "Temp") : null;

    internal Auth.ITokenStore? CreateTokenStore(bool projectSyncCloud = false)
    {
        if (!Enabled) return null;
        if (string.IsNullOrWhiteSpace(DataRoot) || !Path.IsPathFullyQualified(DataRoot))
            throw new InvalidOperationException(
                "Isolated auth storage requires an absolute profile directory.");
        // A separate subfolder keeps the project-sync cloud tokens apart from the main profile's
        // tokens.
        var directory = projectSyncCloud
            ? Path.Combine(DataRoot, "ProjectSyncCloud") : DataRoot;
        return OperatingSystem.IsWindows()
            ? new Auth.WindowsProtectedTokenStore(directory)
            : new Auth.UnixFileTokenStore(directory);
    }

    /// <summary>
    /// An enabled profile lists only the Mini folder under the studio root; otherwise the Mini
    /// folder under application data is included as well.
    /// </summary>
    internal string[] MiniLegacyDirectories(string studioRoot, string applicationData) =>
        Enabled ? [Path.Combine(studioRoot, "Mini")]
            : [Path.Combine(studioRoot, "Mini"),
                Path.Combine(applicationData, "CallaVia", "Studio", "Mini")];
}

/// <summary>Creates one uniquely-owned profile without loading MCP or secure token access.</summary>
internal static class LocalSyncTestProfileInitializer
{
    internal const string Argument = "--initialize-local-sync-test-profile";

    internal static int Run(LocalSyncTestProfile profile)
    {
        if (!profile.Enabled)
            throw new InvalidOperationException(
                "Profile initialization requires an enabled compile-gated isolated host.");
        var id = Path.GetFileName(profile.DataRoot);
        // The data root must end in Profiles/<non-empty N GUID>, the shape ResolveProfile produces
        // when given a profile id.
        if (!Guid.TryParseExact(id, "N", out var guid)
            || guid == Guid.Empty
            || Path.GetFileName(Path.GetDirectoryName(profile.DataRoot)) != "Profiles")
            throw new InvalidOperationException(
                "Profile initialization requires a named GUID profile.");
        try
        {
            // GetAttributes succeeds for any existing file or directory, so an existing path
            // throws here. Only the not-found exceptions are swallowed, and the
            // InvalidOperationException passes through.
            _ = File.GetAttributes(profile.DataRoot);
            throw new InvalidOperationException(
                "Profile initialization requires a fresh directory.");
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }

        using (CallaVia.Studio.Services.LocalSyncTestProfileScope.Open(profile))
        using (var scope = SingleInstanceLease.TryAcquire(profile.InstanceName))
        {
            // Another process holding the same instance name means the profile is already in use.
            if (!scope.IsPrimary)
                throw new InvalidOperationException(
                    "The named test profile is already in use.");
            var settings = new AppSettings
            {
                EnableMcpServer = true,
                EnableMcpUiDiagnostics = true,
                EnableMcpUiControl = true,
                OpenLastProjectOnStartup = false,
                CheckForUpdatesOnStartup = false,
                RecordingOutputDirectory = Path.Combine(profile.DataRoot, "Recordings"),
                KioskScenarioDirectory = Path.Combine(
                    profile.DataRoot, "KioskScenarios"),
                UiLanguage = "ru"
            };
            var settingsResult = new AppSettingsFileStore(
                Path.Combine(profile.DataRoot, "settings.json"), AppSettings.JsonOptions).Save(settings);
            if (!settingsResult.Succeeded)
                throw new InvalidOperationException(
                    "Local test settings could not be saved: " + settingsResult.DiagnosticCode);
        }
        using var body = new MemoryStream();
        // The writer is disposed before ToArray reads the stream, which flushes the buffered JSON;
        // reading earlier could print an incomplete object.
        using (var writer = new Utf8JsonWriter(body))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", 1);
            writer.WriteString("profileId", id);
            writer.WriteString("dataRoot", profile.DataRoot);
            writer.WriteString("discoveryPath", Path.Combine(profile.DataRoot, "mcp.json"));
            writer.WriteBoolean("mcpEnabled", true);
            writer.WriteBoolean("uiDiagnosticsEnabled", true);
            writer.WriteBoolean("uiControlEnabled", true);
            writer.WriteBoolean("applicationStarted", false);
            writer.WriteEndObject();
        }
        Console.WriteLine(System.Text.Encoding.UTF8.GetString(body.ToArray()));
        return 0;
    }
}
