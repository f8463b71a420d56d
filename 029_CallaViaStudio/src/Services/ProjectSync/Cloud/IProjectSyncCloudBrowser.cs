/*
 * Extends IdentityModel's IBrowser with a redirect URI. The sign-in state enum has two aliases:
 * Ready equals SignedIn and Unavailable equals PrimaryUnavailable.
 */
using IdentityModel.OidcClient.Browser;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

internal interface IProjectSyncCloudBrowser : IBrowser
{
    string RedirectUri { get; }
}

internal enum ProjectSyncCloudSignInState { SignedIn, SignInRequired, IdentityMismatch, PrimaryUnavailable, Ready = SignedIn, Unavailable = PrimaryUnavailable }
