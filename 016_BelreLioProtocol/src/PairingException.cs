/*
 * Sealed exception carrying a message and an optional inner exception.
 */
namespace BelreLio.Protocol;

public sealed class PairingException : Exception
{
    public PairingException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
