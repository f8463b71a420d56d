using CallaVia.Studio.Core;

namespace CallaVia.Studio.Auth;

/// <summary>
/// The process-wide CallaVia account. The identity provider comes from CALLAVIA_AUTH_AUTHORITY;
/// without it the placeholder authority below is used, which never answers.
/// </summary>
public static class AuthManager
{
    public const string ClientId = "vl41-studio";
    private const string DefaultAuthority = "https://auth.callavia.example/realms/callavia";
    private static readonly Lazy<OidcAuthService> s_service = new(CreateService);

    public static string Authority { get; } =
        DevelopmentEnvironment.GetVariable("CALLAVIA_AUTH_AUTHORITY") is { Length: > 0 } configured
            ? configured.TrimEnd('/')
            : DefaultAuthority;

    public static Uri AuthorityUri { get; } = new(Authority.TrimEnd('/') + "/");

    public static OidcAuthService Service => s_service.Value;

    public static ICallaViaAccountService Account => s_service.Value;

    private static OidcAuthService CreateService()
        => new(Authority, ClientId, tokenStore: Services.LocalSyncTestLaunch.Profile.CreateTokenStore());
}
