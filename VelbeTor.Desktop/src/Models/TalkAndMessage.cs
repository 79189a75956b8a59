/*
 * Describes the conversation list, the per-conversation target, and the payloads for message
 * history, search, sync, favorites and blocking. Message records keep their type-specific payload
 * as a raw JsonElement. MessageExtra gathers every listed extra key as a nullable field, so one
 * record can read any of them. Timestamps stay strings throughout, which leaves any parsing to
 * callers.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

// ============ 会话 ============

public sealed record TalkSessionItem(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("avatar")] string Avatar,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("unread_num")] int UnreadNum,
    [property: JsonPropertyName("mute")] bool Mute,
    [property: JsonPropertyName("disturb")] bool Disturb,
    [property: JsonPropertyName("top")] bool Top,
    [property: JsonPropertyName("draft")] string Draft,
    [property: JsonPropertyName("receiver_type")] int ReceiverType,
    [property: JsonPropertyName("msg_text")] string MsgText,
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("is_robot")] int IsRobot,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("updated_at")] string UpdatedAt,
    [property: JsonPropertyName("is_do_not_disturb")] bool IsDoNotDisturb = false);

public sealed record TalkSessionListResponse(
    [property: JsonPropertyName("items")] IReadOnlyList<TalkSessionItem> Items);

/// <summary>
/// Carries ReceiverId and GroupId side by side with TalkType. Remark is the only nullable field, so
/// a target may lack one.
/// </summary>
public sealed record TalkTarget(
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("group_id")] int GroupId,
    [property: JsonPropertyName("remark")] string? Remark,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("avatar")] string Avatar);

/// <summary>
/// Identifies a conversation by receiver id and receiver type only, with no session id.
/// </summary>
public sealed record TalkSessionActionRequest(
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("receiver_type")] int ReceiverType);

// ============ 消息记录 ============

public sealed record MessageRecordsRequest(
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("receiver_type")] int ReceiverType);

/// <summary>
/// PageSize caps how many matches one search call asks for.
/// </summary>
public sealed record MessageSearchRequest(
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("receiver_type")] int ReceiverType,
    [property: JsonPropertyName("keyword")] string Keyword,
    [property: JsonPropertyName("page_size")] int PageSize);

/// <summary>
/// Sequence is a long, the same type as the sequence in MessageRecordsResponse.
/// </summary>
public sealed record MessageSyncRequest(
    [property: JsonPropertyName("sequence")] long Sequence);

/// <summary>
/// MessageFavoriteQuery, MessageFavoritePage and MessageSyncPage share the same cursor and limit
/// keys, so each serializes to an identical JSON shape.
/// </summary>
public sealed record MessageFavoriteQuery(
    [property: JsonPropertyName("cursor")] long Cursor,
    [property: JsonPropertyName("limit")] int Limit);

public sealed record MessageFavoritePage(
    [property: JsonPropertyName("cursor")] long Cursor,
    [property: JsonPropertyName("limit")] int Limit);

public sealed record MessageSyncPage(
    [property: JsonPropertyName("cursor")] long Cursor,
    [property: JsonPropertyName("limit")] int Limit);

/// <summary>
/// A single bool carries either state, so the same record serves for both setting and clearing the
/// flag.
/// </summary>
public sealed record BlockContactRequest(
    [property: JsonPropertyName("friend_id")] int FriendId,
    [property: JsonPropertyName("blocked")] bool Blocked);

/// <summary>
/// Returns the page's sequence and limit together with the count and the records themselves.
/// </summary>
public sealed record MessageRecordsResponse(
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("limit")] int Limit,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("records")] IReadOnlyList<MessageRecord> Records);

/// <summary>
/// There are no JsonPropertyName attributes, so key matching relies on the serializer's naming
/// options. Extra stays a raw nullable JsonElement because its keys vary, and IsRevoked is an int
/// rather than a bool.
/// </summary>
public sealed record MessageRecord(
    string Type,
    long Id,
    long? ParentId,
    long? SequenceId,
    int ServerId,
    int SendUserId,
    int MsgType,
    string Nickname,
    string Avatar,
    string CreatedAt,
    int IsRevoked,
    JsonElement? Extra);

/// <summary>
/// Every field is nullable. For example, an Extra element that holds only content and quote_id
/// deserializes with the file, image, voice and call fields left null instead of failing.
/// </summary>
public sealed record MessageExtra(
    [property: JsonPropertyName("content")] string? Content,
    [property: JsonPropertyName("quote_id")] long? QuoteId,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("file_source")] int? FileSource,
    [property: JsonPropertyName("file_type")] int? FileType,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("file_name")] string? FileName,
    [property: JsonPropertyName("thumbnail")] string? Thumbnail,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("file_ext")] string? FileExt,
    [property: JsonPropertyName("file_size")] long? FileSize,
    [property: JsonPropertyName("download_url")] string? DownloadUrl,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("width")] int? Width,
    [property: JsonPropertyName("height")] int? Height,
    [property: JsonPropertyName("group_id")] int? GroupId,
    [property: JsonPropertyName("call_type")] int? CallType,
    [property: JsonPropertyName("voice_time")] int? VoiceTime,
    [property: JsonPropertyName("voice_emoji")] int? VoiceEmoji);

/// <summary>
/// QuoteId is nullable and defaults to null, so an unquoted text message carries null where
/// ChatImageRequest carries 0.
/// </summary>
public sealed record SendTextRequest(
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("receiver_type")] int ReceiverType,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("quote_id")] long? QuoteId = null,
    [property: JsonPropertyName("at_user_ids")] int[]? AtUserIds = null);

/// <summary>
/// A plain in-memory quote with no JSON attributes, holding the quoted record's id, the sender and
/// the text.
/// </summary>
public sealed record MessageQuote(
    long Id,
    int SenderId,
    string Text);
