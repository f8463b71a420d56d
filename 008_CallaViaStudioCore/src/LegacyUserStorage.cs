/*
 * Computes a per-user storage root path without creating anything on disk. Outside Windows it
 * points under the user's local application data. On Windows it points under machine-wide common
 * application data, in a Users folder named by the current account's SID.
 */
using System.IO;
namespace CallaVia.Studio.Core;

using System.Security.Principal;

public static class LegacyUserStorage
{
    /// <summary>Returns the SID-scoped Windows root without creating it.</summary>
    public static string DirectoryPath
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CallaVia",
                    "Studio");
            }

            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            string? sid = identity.User?.Value;
            // Without a SID no per-user folder name exists, so the getter throws rather than
            // returning a shared path.
            if (sid is null)
            {
                throw new InvalidOperationException("Windows user identity is unavailable.");
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "CallaVia",
                "Studio",
                "Users",
                sid);
        }
    }
}
