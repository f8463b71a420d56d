namespace CallaVia.Studio.ViewModels.OutputGraph;

/// <summary>A bus an output can carry; a null <paramref name="Id"/> stands for the default bus.</summary>
public sealed record AudioOutputBusOption(string? Id, string Name)
{
    public override string ToString() => Name;
}
