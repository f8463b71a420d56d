using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.ComponentModel;
using CallaVia.Studio.Localization;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Services.Update;

namespace CallaVia.Studio.Dialogs;

/// <summary>
/// Shows product identity, release notes, and bundled license texts.
/// </summary>
public partial class ApplicationInfoDialog : Window
{
    /// <summary>
    /// Launcher used by OnLicenseClick; the public constructor passes StartEditor, which throws
    /// InvalidOperationException when no process is returned.
    /// </summary>
    private readonly Action<ProcessStartInfo> _startEditor;

    /// <summary>
    /// Creates the dialog from bundled assets.
    /// </summary>
    public ApplicationInfoDialog()
        : this(Path.Combine(AppContext.BaseDirectory, "licenses"), StartEditor)
    {
    }

    internal ApplicationInfoDialog(string licensesDirectory, Action<ProcessStartInfo> startEditor)
    {
        _startEditor = startEditor ?? throw new ArgumentNullException(nameof(startEditor));

        var assembly = typeof(App).Assembly;
        var assemblyVersion = assembly.GetName().Version
            ?? throw new InvalidOperationException("Application version is missing.");
        ProductName = assembly.GetCustomAttribute<AssemblyProductAttribute>()!.Product;
        ProductVersion = assemblyVersion.ToString(3);
        Copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()!.Copyright;
        ReleaseNotes = ReadReleaseNotes(assembly, assemblyVersion);
        InitializeComponent();

        // Runs after InitializeComponent because the failure path writes to LicenseErrorText,
        // which only exists once the markup is loaded.
        LicenseFiles = LoadLicenseFiles(licensesDirectory);
        // Set last, so bindings read properties that are already filled in.
        DataContext = this;
    }

    /// <summary>
    /// Gets the application product name.
    /// </summary>
    public string ProductName { get; }

    /// <summary>
    /// Gets the packaged product version text.
    /// </summary>
    public string ProductVersion { get; }

    /// <summary>
    /// Gets the embedded legal copyright text.
    /// </summary>
    public string Copyright { get; }

    /// <summary>
    /// Gets the release notes Markdown for the current version.
    /// </summary>
    public string ReleaseNotes { get; }

    /// <summary>
    /// Gets bundled license texts ordered for display.
    /// </summary>
    public IReadOnlyList<LicenseFileEntry> LicenseFiles { get; }

    /// <summary>
    /// Gets whether bundled license texts are available.
    /// </summary>
    public bool HasLicenseFiles => LicenseFiles.Count > 0;

    private LicenseFileEntry[] LoadLicenseFiles(string directory)
    {
        try
        {
            var root = Path.GetFullPath(directory);
            // Subfolders are searched and reparse points are skipped; IgnoreInaccessible = false
            // makes an unreadable folder throw into the catch below instead of being silently left
            // out.
            var enumeration = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.ReparsePoint
            };
            // Enumeration is lazy, so errors during the walk surface inside ToArray, which is
            // still within the try.
            return Directory.EnumerateFiles(root, "*", enumeration)
                .Select(path =>
                {
                    // Only a trailing ".txt" is cut from the display name: "sub/MIT.txt" becomes
                    // "sub/MIT", while "NOTICE" stays "NOTICE".
                    var relative = Path.GetRelativePath(root, path);
                    return new LicenseFileEntry(
                        relative.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                            ? relative[..^4]
                            : relative,
                        path);
                })
                .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticsLogger.Error(nameof(ApplicationInfoDialog), ex);
            ShowLicenseError("ApplicationInfo_LicenseListError");
            // An empty list makes HasLicenseFiles false.
            return [];
        }
    }

    private void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        // Each license button carries its LicenseFileEntry as DataContext; clicks from anything
        // else are ignored.
        if (sender is not Button { DataContext: LicenseFileEntry entry })
            return;

        try
        {
            // The file may have been removed since the list was built; throwing sends that case to
            // the shared error handling.
            if (!File.Exists(entry.FilePath))
                throw new FileNotFoundException("License file no longer exists.", entry.FilePath);

            // With the shell off, ArgumentList hands the path to the viewer as one argument, even
            // when it contains spaces.
            var startInfo = new ProcessStartInfo { UseShellExecute = false };
            if (OperatingSystem.IsWindows())
            {
                startInfo.FileName = Path.Combine(Environment.SystemDirectory, "notepad.exe");
            }
            else if (OperatingSystem.IsMacOS())
            {
                startInfo.FileName = "/usr/bin/open";
                // "open -t" opens the file in the default text editor on macOS.
                startInfo.ArgumentList.Add("-t");
            }
            else
            {
                startInfo.FileName = "xdg-open";
            }
            startInfo.ArgumentList.Add(entry.FilePath);
            _startEditor(startInfo);
            // A successful launch clears any error left by an earlier attempt.
            LicenseErrorText.IsVisible = false;
            LicenseErrorText.Text = string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception
            or InvalidOperationException)
        {
            DiagnosticsLogger.Error(nameof(ApplicationInfoDialog), ex);
            ShowLicenseError("ApplicationInfo_LicenseOpenError");
        }
    }

    private void ShowLicenseError(string resourceKey)
    {
        LicenseErrorText.Text = LocalizationManager.Instance.Get(resourceKey);
        LicenseErrorText.IsVisible = true;
    }

    private static void StartEditor(ProcessStartInfo startInfo)
    {
        // Only the Process handle is disposed; the viewer it started keeps running.
        using var _ = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Text editor did not start.");
    }

    private static string ReadReleaseNotes(Assembly assembly, Version version)
    {
        using var stream = assembly.GetManifestResourceStream(
            "CallaVia.Studio.CurrentReleaseNotes.md")
            ?? throw new InvalidOperationException("Bundled release notes are missing.");
        using var reader = new StreamReader(stream);
        // The raw resource text and the assembly version are passed to
        // ChangelogMarkdown.Normalize, and its result is shown as-is.
        return ChangelogMarkdown.Normalize(reader.ReadToEnd(), version);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
