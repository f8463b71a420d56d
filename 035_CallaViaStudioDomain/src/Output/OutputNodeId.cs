namespace CallaVia.Studio.Domain.Output;

/// <summary>
/// Идентификатор ноды выхода; строковое представление — <c>n{Value}</c>.
/// </summary>
public readonly record struct OutputNodeId(int Value)
{
    public override string ToString()
    {
        // For example, Value 7 gives "n7".
        return $"n{Value}";
    }
}
