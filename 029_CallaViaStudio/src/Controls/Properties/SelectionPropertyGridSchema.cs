/*
 * Describes properties that can be viewed and edited across a selection of scene elements. The
 * base class holds editor settings: a numeric range and step, optional choices and an optional
 * animation descriptor. The generic subclass runs three supplied delegates: one tests whether an
 * element has the property, one reads its value with an unsupported flag, and one writes a value.
 */
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Controls.Properties;

internal sealed record SelectionPropertyChoice(object Value, string Label);

internal abstract class SelectionPropertyField(
    string id,
    string label,
    SelectionPropertyEditorKind kind)
{
    internal string Id { get; } = id;

    internal string Label { get; } = label;

    internal SelectionPropertyEditorKind Kind { get; } = kind;

    internal AnimatablePropertyDescriptor? Animation { get; init; }

    internal double Minimum { get; init; }

    internal double Maximum { get; init; } = 10_000d;

    internal double Increment { get; init; } = 1d;

    internal SelectionPropertyChoice[] Choices { get; init; } = [];

    internal abstract bool Applies(SceneElement element);

    internal abstract object? CommonValue(IReadOnlyList<SceneElement> elements);

    internal abstract void Write(SceneElement element, object? value);
}

internal sealed class SelectionPropertyField<T>(
    string id,
    string label,
    SelectionPropertyEditorKind kind,
    Func<SceneElement, bool> applies,
    Func<SceneElement, (T Value, bool Unsupported)> read,
    Action<SceneElement, T> write) : SelectionPropertyField(id, label, kind)
{
    internal override bool Applies(SceneElement element)
    {
        return applies(element);
    }

    /// <summary>
    /// Returns null when the list is empty, when any element is unsupported, or when any value
    /// differs by default equality. For example, values 2, 2, 3 give null, while 2, 2 give 2.
    /// </summary>
    internal override object? CommonValue(IReadOnlyList<SceneElement> elements)
    {
        if (elements.Count == 0)
        {
            return null;
        }

        var first = read(elements[0]);
        if (first.Unsupported || !elements.All(element =>
        {
            var value = read(element);
            return !value.Unsupported && EqualityComparer<T>.Default.Equals(first.Value, value.Value);
        }))
        {
            return null;
        }

        return first.Value;
    }

    internal override void Write(SceneElement element, object? value)
    {
        // The value must be a T, since the cast fails on any other type.
        write(element, (T)value!);
    }
}
