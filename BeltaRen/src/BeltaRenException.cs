using System;

namespace BeltaRen;

/// <summary>An error reported by the issuer or raised by the client. <see cref="Error"/> holds the error code.</summary>
public class BeltaRenException : Exception
{
    /// <summary>
    /// The message combines code, description and status, while Error keeps the bare code for
    /// matching.
    /// </summary>
    public BeltaRenException(string error, string? errorDescription = null, int? statusCode = null, string? field = null,
        Exception? innerException = null)
        : base(BuildMessage(error, errorDescription, statusCode), innerException)
    {
        Error = error;
        ErrorDescription = errorDescription;
        StatusCode = statusCode;
        Field = field;
    }

    /// <summary>The error code.</summary>
    public string Error { get; }

    /// <summary>The optional human-readable description.</summary>
    public string? ErrorDescription { get; }

    /// <summary>The HTTP status code, when the error came from a response.</summary>
    public int? StatusCode { get; }

    /// <summary>The field the error refers to, when known.</summary>
    public string? Field { get; }

    /// <summary>True for network and server-side conditions that may succeed on retry.</summary>
    public bool IsTransient =>
        Error is "network" or "temporarily_unavailable" or "slow_down" or "server_error"
        || StatusCode is >= 500 or 408 or 429;

    /// <summary>
    /// Example: ("invalid_grant", "expired", 400) gives "invalid_grant: expired (HTTP 400)"; a null
    /// or empty description and a null status leave just the code.
    /// </summary>
    private static string BuildMessage(string error, string? description, int? status)
    {
        string message = error;
        if (!string.IsNullOrEmpty(description))
        {
            message = message + ": " + description;
        }

        if (status.HasValue)
        {
            message += $" (HTTP {status})";
        }

        return message;
    }
}

/// <summary>The session can no longer be renewed; the user has to sign in again.</summary>
public sealed class SessionExpiredException : BeltaRenException
{
    /// <summary>
    /// Always carries the code "invalid_grant" and no field, whatever the description says.
    /// </summary>
    public SessionExpiredException(string? description = null, int? statusCode = null, Exception? inner = null)
        : base("invalid_grant", description, statusCode, null, inner)
    {
    }
}

/// <summary>There is no stored session.</summary>
public sealed class NotSignedInException : BeltaRenException
{
    /// <summary>
    /// No status code is passed, so the message has no "(HTTP ...)" suffix.
    /// </summary>
    public NotSignedInException()
        : base("login_required", "No BeltaRen session; sign in first.")
    {
    }
}

/// <summary>The sign-in needs a one-time password step; <see cref="Challenge"/> describes it.</summary>
public sealed class OtpRequiredException : BeltaRenException
{
    /// <summary>
    /// The code is fixed to "insufficient_authorization"; the challenge itself travels separately
    /// in Challenge.
    /// </summary>
    public OtpRequiredException(OtpChallenge challenge, string? description, int? statusCode)
        : base("insufficient_authorization", description, statusCode)
    {
        Challenge = challenge;
    }

    /// <summary>The pending one-time password step.</summary>
    public OtpChallenge Challenge { get; }

    /// <summary>The challenge's auth session.</summary>
    public string AuthSession => Challenge.AuthSession;
}

/// <summary>The account has to change its password before signing in.</summary>
public sealed class PasswordChangeRequiredException : BeltaRenException
{
    public PasswordChangeRequiredException(string? changeUrl, string? description, int? statusCode)
        : base("password_change_required", description, statusCode)
    {
        // A relative or malformed URL makes this constructor throw UriFormatException; only null
        // yields a null ChangeUrl.
        ChangeUrl = changeUrl == null ? null : new Uri(changeUrl, UriKind.Absolute);
    }

    /// <summary>Where the password can be changed, when the issuer supplied it.</summary>
    public Uri? ChangeUrl { get; }
}
