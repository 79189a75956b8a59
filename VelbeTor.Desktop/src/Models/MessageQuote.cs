/*
 * Mutable holder for a quoted message's id, nickname, type number, text, state and edit revision.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

public sealed class MessageQuote
{
    public string QuoteId { get; set; } = string.Empty;
    public string Nickname { get; set; } = string.Empty;
    public int MsgType { get; set; }
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty rather than null, so it is null only when a caller assigns null.
    /// </summary>
    public string? State { get; set; } = string.Empty;
    public int EditRevision { get; set; }
}
