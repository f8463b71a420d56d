namespace BelreLio.Protocol;

/// <summary>How a key is pressed: a tap, or the start and end of a long press.</summary>
public enum KeyDirection
{
    Short,
    StartLong,
    EndLong,
}
