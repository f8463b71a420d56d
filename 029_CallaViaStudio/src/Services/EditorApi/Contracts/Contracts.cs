using System.Collections.Generic;

namespace CallaVia.Studio.Services.EditorApi.Contracts;

/// <summary>Payload de importação de uma mídia de stock para uma organização.</summary>
public sealed record ImportStockRequest(
    string OrganizationId,
    string Provider,
    string ExternalId,
    string DownloadUrl,
    string Photographer,
    string Alt,
    string ExternalPageUrl,
    int Width,
    int Height);

/// <summary>Dados de sincronização do usuário.</summary>
public sealed record SyncUserRequest(string Email, string DisplayName);

/// <summary>Perfil do usuário — Id como string.</summary>
public sealed record UserProfileResponse(
    string Id,
    string Email,
    string? DisplayName,
    IReadOnlyList<UserOrganization> Organizations);

/// <summary>Sub-DTO de organizações (Id string, Role em string, name, isBlocked).</summary>
public sealed record UserOrganization(string Id, string Name, string? Role = null, bool IsBlocked = false);

/// <summary>Descrição de um speaker zone (zero imagens — só metadados).</summary>
public sealed record SpeakerZone(SpeakerZonePosition Position, double WidthPct);

/// <summary>Coluna de tabela.</summary>
public sealed record TableColumn(string Name, TableColumnType Type, bool IsPii);
