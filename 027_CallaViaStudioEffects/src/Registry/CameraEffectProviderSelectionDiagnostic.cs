/*
 * Lists the outcomes of provider selection: None, or why no provider or the requested provider
 * could be used.
 */
using CallaVia.Studio.Effects.Abstractions;

namespace CallaVia.Studio.Effects.Registry;

public enum CameraEffectProviderSelectionDiagnostic
{
    None,
    NoMatchingProvider,
    NoAvailableProvider,
    RequestedProviderNotRegistered,
    RequestedProviderMissingCapability,
    RequestedProviderIncompatibleInput,
    RequestedProviderUnavailable,
    NoCompatibleInputProvider,
}
