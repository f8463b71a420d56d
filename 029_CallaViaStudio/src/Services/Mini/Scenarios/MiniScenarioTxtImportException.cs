/*
 * Carries a MiniScenarioTxtImportErrorCode with a TXT import failure; the constructor rejects any
 * code outside the enum's declared members, such as a cast integer.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios;

internal sealed class MiniScenarioTxtImportException : Exception
{
    internal MiniScenarioTxtImportException(
        MiniScenarioTxtImportErrorCode code,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        if (!Enum.IsDefined(code))
        {
            throw new ArgumentOutOfRangeException(nameof(code), code, "TXT error code is not defined.");
        }

        Code = code;
    }

    internal MiniScenarioTxtImportErrorCode Code { get; }
}
