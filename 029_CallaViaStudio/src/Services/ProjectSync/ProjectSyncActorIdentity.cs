/*
 * Holds an OIDC-style actor identity, made of an issuer and a subject, and rejects malformed
 * values when it is constructed. It can derive that identity from a claims principal.
 * ProjectSyncActorIdentitySession keeps the current actor behind a lock. Each real change to that
 * actor bumps a generation counter and raises ActorIdentityChanged after the lock is released.
 */
using System.Security.Claims;

namespace CallaVia.Studio.Services.ProjectSync;

/// <summary>
/// JSON input with properties other than issuer and subject fails to deserialize instead of being
/// silently dropped, and the constructor's validation runs on deserialized data too.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(
    System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record ProjectSyncActorIdentity
{
    [System.Text.Json.Serialization.JsonConstructor]
    public ProjectSyncActorIdentity(string issuer, string subject)
    {
        // The issuer must be non-blank and equal to its own trimmed form, so a value with a
        // trailing space is rejected rather than trimmed. It must also parse as an absolute URI
        // with the scheme http or https.
        if (string.IsNullOrWhiteSpace(issuer) ||
            !string.Equals(issuer, issuer.Trim(), StringComparison.Ordinal) ||
            !Uri.TryCreate(issuer, UriKind.Absolute, out Uri? parsedIssuer) ||
            parsedIssuer.Scheme is not ("http" or "https"))
        {
            throw new ArgumentException(
                "OIDC issuer must be an absolute HTTP URI.",
                nameof(issuer));
        }

        // The subject is compared exactly as given: surrounding whitespace or any control
        // character anywhere in it causes rejection.
        if (string.IsNullOrWhiteSpace(subject) ||
            !string.Equals(subject, subject.Trim(), StringComparison.Ordinal) ||
            subject.Any(char.IsControl))
        {
            throw new ArgumentException(
                "OIDC subject must be a non-empty opaque identifier.",
                nameof(subject));
        }

        Issuer = issuer;
        Subject = subject;
    }

    public string Issuer { get; }

    public string Subject { get; }

    /// <summary>
    /// Turns the constructor's ArgumentException into a false return with a null identity, for
    /// callers that treat bad claims as "no actor".
    /// </summary>
    internal static bool TryCreate(
        string issuer,
        string subject,
        out ProjectSyncActorIdentity? identity)
    {
        try
        {
            identity = new ProjectSyncActorIdentity(issuer, subject);
            return true;
        }
        catch (ArgumentException)
        {
            identity = null;
            return false;
        }
    }

    internal static bool TryCreateFromValidatedPrincipal(
        ClaimsPrincipal principal,
        out ProjectSyncActorIdentity? identity)
    {
        ArgumentNullException.ThrowIfNull(principal);

        Claim[] subjectClaims = principal.FindAll("sub").ToArray();
        // Duplicate subject values collapse to one. Two "sub" claims both carrying the same value
        // still count as one subject, while two different values make the principal ambiguous.
        string[] subjects = subjectClaims
            .Select(static claim => claim.Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        string[] issuers = principal.FindAll("iss")
            .Select(static claim => claim.Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (issuers.Length == 0 && subjectClaims.Length > 0)
        {
            // Without an `iss` claim, fall back to the issuer recorded
            // on the subject claims. Still require exactly one issuer.
            issuers = subjectClaims
                .Select(static claim => claim.Issuer)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
        // Either zero or several distinct subjects or issuers yield no identity rather than an
        // arbitrary pick.
        if (subjects.Length != 1 || issuers.Length != 1)
        {
            identity = null;
            return false;
        }

        return TryCreate(issuers[0], subjects[0], out identity);
    }
}

/// <summary>
/// Every read and write of the actor and generation goes through _gate, so the two values are
/// always observed as a consistent pair.
/// </summary>
internal sealed class ProjectSyncActorIdentitySession
    : IProjectSyncActorIdentityProvider
{
    private readonly Lock _gate = new();
    private ProjectSyncActorIdentity? _currentActor;
    private long _generation;

    public ProjectSyncActorIdentity? CurrentActor
    {
        get
        {
            using Lock.Scope _ = _gate.EnterScope();
            return _currentActor;
        }
    }

    public long ActorGeneration
    {
        get
        {
            using Lock.Scope _ = _gate.EnterScope();
            return _generation;
        }
    }

    public event Action? ActorIdentityChanged;

    /// <summary>
    /// Returns false and leaves the generation unchanged when the new actor equals the current one
    /// under record value equality. Null counts as a value, so clearing an already empty session is
    /// a no-op. Otherwise the generation increases by one: for example 4 becomes 5. The checked
    /// addition throws rather than wrapping at long.MaxValue.
    /// </summary>
    internal bool Accept(ProjectSyncActorIdentity? actor)
    {
        Action? changed;
        using (Lock.Scope _ = _gate.EnterScope())
        {
            if (Equals(_currentActor, actor))
            {
                return false;
            }
            _currentActor = actor;
            _generation = checked(_generation + 1);
            // The handler list is captured inside the lock but invoked after leaving it, so
            // subscribers run without holding _gate.
            changed = ActorIdentityChanged;
        }
        changed?.Invoke();
        return true;
    }
}
