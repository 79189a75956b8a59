/*
 * Encodes a toast click target (user, talk mode, peer, message id) as a URI in the notification
 * scheme and parses such URIs back. Parse is strict: any mismatch in scheme, host, extra URI
 * parts, path shape, number ranges or message id characters gives null.
 */
using System;
using System.Linq;

namespace VelbeTor.Desktop.Services;

/// <summary>The notification click target, carried in the toast's protocol URI.
/// Wire values: talkMode 1 user, 2 group.</summary>
internal sealed record NotificationTarget(int UserId, int TalkMode, int PeerId, string MessageId)
{
    internal const string Scheme = "daldara-notification";

    /// <summary>
    /// The message id is percent-escaped; an empty id leaves a trailing slash.
    /// </summary>
    public string ToUri()
        => $"{Scheme}://message/{UserId}/{TalkMode}/{PeerId}/{Uri.EscapeDataString(MessageId)}";

    /// <summary>Reads a protocol URI back; null on anything off-schema.</summary>
    public static NotificationTarget? Parse(string? arg)
    {
        // Rejects empty input, input over 256 characters, relative URIs, other schemes or hosts,
        // and any query, fragment, user info or explicit port.
        if (arg is null || arg.Length is 0 or > 256
            || !Uri.TryCreate(arg, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Scheme || uri.Host != "message"
            || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0
            || !uri.IsDefaultPort)
            return null;

        // Example: "/7/1/42/abc" splits into "", "7", "1", "42", "abc", which is why exactly five
        // parts are required.
        string[] parts = uri.AbsolutePath.Split('/');
        if (parts.Length != 5
            || !int.TryParse(parts[1], out int userId) || userId <= 0
            || !int.TryParse(parts[2], out int talkMode) || talkMode is not (Models.TalkMode.Private or Models.TalkMode.Group)
            || !int.TryParse(parts[3], out int peerId) || peerId <= 0)
            return null;

        string messageId = parts[4];
        // Only ASCII letters, digits, '-' and '_' are accepted, up to 64 characters; an empty id
        // passes.
        if (messageId.Length > 64 || !messageId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            return null;

        return new NotificationTarget(userId, talkMode, peerId, messageId);
    }
}
