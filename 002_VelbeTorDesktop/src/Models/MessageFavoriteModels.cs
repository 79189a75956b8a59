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
    public List<MessageFavorite> Items { get; init; } = [];

    public string Cursor { get; init; } = string.Empty;
}
