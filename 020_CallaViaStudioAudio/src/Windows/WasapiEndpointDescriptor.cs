/*
 * Immutable pair of an endpoint's ID and friendly name as read from the catalog.
 */
namespace CallaVia.Studio.Audio.Windows;

internal readonly record struct WasapiEndpointDescriptor(
    string Id,
    string FriendlyName);
