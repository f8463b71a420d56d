namespace CallaVia.Studio.Auth;

/// <summary>The persisted OIDC session with the project-sync actor it was issued for.</summary>
public sealed class TokenSet
{
    public string? AccessToken { get; set; }

    public string? RefreshToken { get; set; }

    public string? IdentityToken { get; set; }

    public DateTimeOffset? AccessTokenExpiration { get; set; }

    public string? ProjectSyncActorIssuer { get; set; }

    public string? ProjectSyncActorSubject { get; set; }
}
