namespace CallaVia.Studio.Camera.Windows.DeckLink.Interop;

/// <summary>S_OK, under the names the DeckLink callers use for it.</summary>
internal static class DeckLinkResult
{
    public const int Ok = 0;
}

internal static class HResult
{
    public const int Success = 0;
}

internal static class DeckLinkInterfaces
{
    public const int S_OK = 0;
}
