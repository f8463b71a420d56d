/*
 * Carries auxiliary audio buses along with copied scene elements. Capture picks the auxiliary
 * buses that the elements' sends point at, and Merge adds those definitions to another routing
 * configuration, keeping any bus that already has the same id.
 */
using CallaVia.Studio.Domain.Audio;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Services;

internal static class AudioRoutingTransfer
{
    internal static AudioBusDefinition[] Capture(AudioRoutingConfiguration routing, IEnumerable<SceneElement> elements)
    {
        ArgumentNullException.ThrowIfNull(routing);
        // Bus ids are matched ordinally, so the comparison is case-sensitive.
        HashSet<string> referenced = elements.SelectMany(element => element.AudioRouting.Sends).Select(send => send.BusId).ToHashSet(StringComparer.Ordinal);
        return routing.Buses.Where(bus => bus.Role == AudioBusRole.Auxiliary && referenced.Contains(bus.Id)).ToArray();
    }

    internal static AudioRoutingConfiguration Merge(AudioRoutingConfiguration target, IReadOnlyList<AudioBusDefinition>? definitions)
    {
        // A null list leaves the target as it is.
        if (definitions is null) return target;
        HashSet<string> identifiers = new(StringComparer.Ordinal);
        AudioRoutingConfiguration result = target;
        foreach (AudioBusDefinition definition in definitions)
        {
            // A null entry, a non-auxiliary role or a repeated id fails the whole merge, and no
            // configuration is returned.
            if (definition is null || definition.Role != AudioBusRole.Auxiliary || !identifiers.Add(definition.Id))
                throw new ArgumentException("Clipboard audio bus definitions must be unique auxiliary buses.", nameof(definitions));
            // An existing bus with the same id is kept and the incoming definition is skipped.
            if (result.FindBus(definition.Id) is null) result = result.AddBus(definition);
        }
        return result;
    }
}
