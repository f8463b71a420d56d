/*
 * Carries a VlScenarioContractErrorCode with each contract failure; unlike the TXT import
 * exception, the code is stored without checking that it is defined.
 */
namespace CallaVia.Studio.Services.Mini.Scenarios.VlScenario;

internal sealed class VlScenarioContractException : Exception
{
    internal VlScenarioContractException(
        VlScenarioContractErrorCode code,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    internal VlScenarioContractErrorCode Code { get; }
}
