namespace CallaVia.Studio.Ndi;

/// <summary>An NDI discovery entry the app gets from the runtime.</summary>
public readonly record struct NdiSourceInfo(string Name)
{
    /// <summary>The machine part of the entry ("HOST" of "HOST (SourceName)"), for grouping.</summary>
    public string MachineName
    {
        get
        {
            var paren = Name.IndexOf('(');
            // A parenthesis at index 0 or none at all gives the whole name, e.g. "(x)" stays
            // "(x)".
            return paren > 0 ? Name[..paren].Trim() : Name;
        }
    }
}
