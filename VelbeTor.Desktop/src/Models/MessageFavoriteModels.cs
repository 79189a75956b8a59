/*
 * Defines init-only data shapes for favorite-message searches: a query carrying search text and a
 * cursor, and a page carrying favorite entries plus its own cursor string.
 */
namespace VelbeTor.Desktop.Models;

/// <summary>
/// Serialized through ApiJson as query and cursor; empty defaults are sent instead of null.
/// </summary>
public sealed class MessageFavoriteQuery
{
    public string Query { get; init; } = string.Empty;

    public string Cursor { get; init; } = string.Empty;
}

public sealed class MessageFavoritePage
{
    /// <summary>
    /// Starts as an empty list, so a page built without items can be enumerated without a null
    /// check.
    /// </summary>
    public List<MessageFavorite> Items { get; init; } = [];

    public string Cursor { get; init; } = string.Empty;
}

public sealed class MessageFavorite
{
    public int TalkMode { get; init; }

    public int ToFromId { get; init; }

    public string MsgId { get; init; } = string.Empty;

    public string Conversation { get; init; } = string.Empty;

    public string Sender { get; init; } = string.Empty;

    public string SavedAt { get; init; } = string.Empty;

    public string Preview { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to false when the initializer does not set it.
    /// </summary>
    public bool Available { get; init; }
}
