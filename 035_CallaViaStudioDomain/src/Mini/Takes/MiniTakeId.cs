namespace CallaVia.Studio.Domain.Mini.Takes;

/// <summary>Stable immutable identifier for one mini recording take.</summary>
public sealed record MiniTakeId
{
    public MiniTakeId(Guid value)
    {
        // The empty Guid is reserved, so a take identifier always carries a real value.
        if (value == Guid.Empty)
        {
            throw new ArgumentException("Take identifier must not be empty.", nameof(value));
        }

        Value = value;
    }

    public Guid Value { get; }
}
