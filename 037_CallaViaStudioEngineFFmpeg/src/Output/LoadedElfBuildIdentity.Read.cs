namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal static unsafe partial class LoadedElfBuildIdentity
{
    /// <summary>
    /// The GNU build id, as lowercase hex, of the one loaded module whose code holds the function;
    /// null when no single module or no build id is found.
    /// </summary>
    internal static string? Read(nint function)
    {
        if (function == 0) return null;
        byte* bytes = stackalloc byte[20];
        var search = new Search { Function = (nuint)function, Bytes = bytes };
        Iterate(&Find, &search);
        return search.Found == 1 && search.Length == 20
            ? Convert.ToHexStringLower(new ReadOnlySpan<byte>(bytes, 20))
            : null;
    }
}
