/*
 * Replaces a settings file with a staged copy using File.Replace. It retries on Windows when no
 * backup path is given and the failure carries one of three retryable HRESULTs.
 */
namespace CallaVia.Studio.Services.Settings;

internal static class SettingsAtomicReplacement
{
    internal static void Replace(
        string stagingPath,
        string destinationPath,
        string? backupPath,
        Action<int>? waitBeforeRetry = null)
    {
        // Attempts 0 to 3 may retry after a 50 ms wait, slept directly or passed to
        // waitBeforeRetry, so there are at most five tries before the exception escapes.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Replace(stagingPath, destinationPath, backupPath);
                return;
            }
            catch (IOException exception) when (
                OperatingSystem.IsWindows() &&
                backupPath is null &&
                attempt < 4 &&
                CanRetryWithoutRename(exception.HResult))
            {
                if (waitBeforeRetry is null)
                    Thread.Sleep(50);
                else
                    waitBeforeRetry(50);
            }
        }
    }

    /// <summary>
    /// The HRESULT is compared as unsigned so negative int values match the hex constants.
    /// </summary>
    internal static bool CanRetryWithoutRename(int hresult) =>
        unchecked((uint)hresult) is 0x80070020 or 0x80070021 or 0x80070497;
}
