namespace BeltaRen;

/// <summary>OAuth2/OIDC error codes the SDK reports.</summary>
public static class ErrorCodes
{
    /// <summary>
    /// These two codes are raised by the SDK itself, for transport failures and for unreadable or
    /// unexpected responses.
    /// </summary>
    public const string Network = "network";
    public const string InvalidResponse = "invalid_response";

    // RFC 6749
    public const string InvalidGrant = "invalid_grant";
    public const string InvalidClient = "invalid_client";

    // DPoP
    public const string UseDPoPNonce = "use_dpop_nonce";
    public const string InvalidDPoPProof = "invalid_dpop_proof";

    public const string InsufficientAuthorization = "insufficient_authorization";
    public const string PasswordChangeRequired = "password_change_required";
    public const string LoginRequired = "login_required";
    public const string RegistrationClosed = "registration_closed";
    public const string AccessDenied = "access_denied";
    public const string InvalidState = "invalid_state";
    public const string InvalidIssuer = "invalid_issuer";
    public const string InvalidIdToken = "invalid_id_token";
    public const string VersionConflict = "version_conflict";
    public const string LockTimeout = "lock_timeout";
}

/// <summary>The webhook delivery types this SDK acts on.</summary>
public static class EventTypes
{
    public const string UserUpdated = "user.updated";
    public const string UserPasswordChanged = "user.password_changed";
    public const string UserDisabled = "user.disabled";
    public const string UserEnabled = "user.enabled";
    public const string UserDeleted = "user.deleted";
    public const string ConsentRevoked = "consent.revoked";
    public const string Resync = "resync";
    public const string TokenExpired = "token_expired";
}

/// <summary>
/// Members run from least to most severe, and the logger hands the level to the host sink
/// unchanged.
/// </summary>
public enum BeltaRenLogLevel
{
    Debug,
    Information,
    Warning,
    Error,
}
