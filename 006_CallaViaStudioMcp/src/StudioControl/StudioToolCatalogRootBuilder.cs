/*
 * Immutable record shapes for a capability catalog: each capability carries its scopes, read and
 * write tool names, exposure levels per action and search terms, and a page groups capabilities
 * under a catalog version and fingerprint.
 */
using System.Collections.Immutable;

namespace CallaVia.Studio.Mcp.StudioControl;

internal sealed record StudioCapability(
    string Id,
    string Title,
    string Description,
    ImmutableArray<string> Scopes,
    StudioCapabilityExposure Exposure,
    ImmutableArray<string> ReadTools,
    ImmutableArray<string> WriteTools,
    string GuideTopic,
    ImmutableArray<string> SearchTerms,
    ImmutableArray<string> NativeElementTypes,
    string NativeAvailability = "notAssessed");

/// <summary>
/// Each field of the exposure record is a free-form string per action kind. The record sets no
/// allowed values.
/// </summary>
internal sealed record StudioCapabilityExposure(
    string Read,
    string Create,
    string Configure,
    string Execute);

/// <summary>
/// NextOffset is null when no further page is given. Total counts capabilities beyond this page's
/// slice.
/// </summary>
internal sealed record StudioCapabilityPage(
    int CatalogVersion,
    string CatalogFingerprint,
    ImmutableArray<StudioCapability> Capabilities,
    int Total,
    int? NextOffset);
