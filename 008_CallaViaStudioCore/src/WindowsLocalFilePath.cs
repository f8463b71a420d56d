/*
 * Prefixes a validated drive path with \\?\ so native calls skip Win32 path normalization. Input
 * that normalization would change is rejected, not rewritten.
 */
namespace CallaVia.Studio.Core;

/// <summary>Converts an already-canonical drive path into the Windows opaque file namespace.</summary>
public static class WindowsLocalFilePath
{
    public static string ForNativeCall(string validatedFullPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(validatedFullPath);
        if (validatedFullPath.Length < 3 || !char.IsAsciiLetter(validatedFullPath[0]) ||
            validatedFullPath[1] != ':' || validatedFullPath[2] != '\\' ||
            validatedFullPath.Contains('/') || validatedFullPath.Contains('\0') ||
            validatedFullPath.AsSpan(2).Contains(':'))
        {
            throw new ArgumentException("A canonical fully qualified local DOS path is required.",
                nameof(validatedFullPath));
        }

        // "C:\" splits into one empty component, which is allowed because it is last. This lets a
        // trailing backslash through, while "C:\a\\b" fails.
        string[] components = validatedFullPath[3..].Split('\\');
        for (int i = 0; i < components.Length; ++i)
        {
            string component = components[i];
            // Under the \\?\ prefix, trailing dots and spaces are not trimmed and dot segments are
            // not resolved, so such names are rejected here.
            if ((component.Length == 0 && i != components.Length - 1) || component is "." or ".." ||
                component.EndsWith(' ') || component.EndsWith('.'))
            {
                throw new ArgumentException("The admitted DOS path must already be normalized.",
                    nameof(validatedFullPath));
            }
        }

        return @"\\?\" + validatedFullPath;
    }
}
