/*
 * Wire shapes for conversations and message history: the session list with its per-session flags,
 * requests that page, search and sync records, block-list calls, and the full message record. That
 * record has optional nested voice, pin and extra sections. MessageExtra's extension-data
 * attribute is the only JSON attribute here, so the other keys match the property names as
 * written. Most flags are ints rather than bools, and many fields are nullable, so an absent key
 * stays distinct from zero.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

public sealed class TalkSessionItem
{
    /// <summary>
    /// id and is_delete are the only settable members, so a held item can be renumbered or marked
    /// deleted in place; every other member is fixed once deserialized.
    /// </summary>
    public int id { get; set; } = 0;
    public string? sessionId { get; init; }

    public int user_id { get; init; }
    public int room_id { get; init; }
    public int chatType { get; init; }
    public int createType { get; init; }
    public int is_top { get; init; }
    /// <summary>
    /// Nullable, unlike is_top, so a missing key reads as null instead of 0.
    /// </summary>
    public int? is_disturb { get; init; }
    public int unread_num { get; init; }
    public int is_online { get; init; }
    public int is_robot { get; init; }
    public int? from_id { get; init; }
    public int? msg_type { get; init; }
    public string? draft_text { get; init; }
    public int is_delete { get; set; }

    public string? nickname { get; init; }
    public string? avatar { get; init; }
    public string? name { get; init; }
    public string? headImage { get; init; }
    public string? backImage { get; init; }
    public string? text { get; init; }

    /// <summary>
    /// Parsed as DateTimeOffset, so the JSON value must be a date form System.Text.Json accepts;
    /// MessageRecord.created_at, by contrast, stays a raw string.
    /// </summary>
    public DateTimeOffset? updated_at { get; init; }
}

public sealed class TalkSessionListResponse
{
    public List<TalkSessionItem> items { get; init; } = [];
}

public sealed class TalkSessionActionRequest
{
    public int session_id { get; init; }
    public int user_id { get; init; }
    public int value { get; init; }
}

/// <summary>
/// Only type and session_id are non-nullable, so they always hold a value, 0 if unset; the nullable
/// members stay null unless set. talk_type is a string here, while TalkSessionItem and the
/// websocket payloads carry talk types as ints.
/// </summary>
public sealed class MessageRecordsRequest
{
    public int type { get; init; }
    public int session_id { get; init; }
    public int? record_id { get; init; }
    public string? talk_type { get; init; }
    public string? page_direction { get; init; }
    public int? limit { get; init; }
    public string? msg_types { get; init; }
}

/// <summary>
/// Paged by page number, unlike the history request; page and page_size are 0 when not set.
/// </summary>
public sealed class MessageSearchRequest
{
    public int session_id { get; init; }
    public string keywords { get; init; } = "";
    public int? msg_type { get; init; }
    public int page { get; init; }
    public int page_size { get; init; }
}

/// <summary>
/// limit is a plain int here and defaults to 0 unless set, whereas MessageRecordsRequest.limit is
/// nullable.
/// </summary>
public sealed class MessageSyncRequest
{
    public int last_id { get; init; }
    public string? platform { get; init; }
    public string? sync_key { get; init; }
    public int? from_user_id { get; init; }
    public int? session_id { get; init; }
    public int limit { get; init; }
}

public sealed class MessageFavoriteQuery
{
    public int record_id { get; init; }
    public int? page { get; init; }
    public int? page_size { get; init; }
}

public sealed class MessageFavoritePage
{
    public int total { get; init; }
}

public sealed class MessageSyncPage
{
    public int last_id { get; init; }
}

public sealed class BlockContactRequest
{
    public int friend_id { get; init; }
    public int blocked_type { get; init; }
}

public sealed class BlockedContactsResponse
{
    public List<ContactItem> lists { get; init; } = [];
    public int total { get; init; }
}

public sealed class MessageRecordsResponse
{
    public int record_id { get; init; }
    public List<MessageRecord> items { get; init; } = [];
}

public sealed class MessageRecord
{
    public int id { get; init; }
    public int user_id { get; init; }
    public int session_id { get; init; }
    public int receive_user_id { get; init; }
    public int from_id { get; init; }
    public int type { get; init; }
    public int source { get; init; }
    public int is_revoke { get; init; }
    public int? revoke_time { get; init; }
    public int is_delete { get; init; }
    public int? reply_id { get; init; }
    public int is_favorite { get; init; }
    public string created_at { get; init; } = "";
    public string? extra { get; init; }
    public string? deleted_at { get; init; }
    public int? sequence { get; init; }
    /// <summary>
    /// Maps string keys to int values; it is null when the key is absent, which is distinct from an
    /// empty map.
    /// </summary>
    public Dictionary<string, int>? reactions { get; init; }
    public int is_pinned { get; init; }
    public int? voice_played_at { get; init; }
    public int plays_count { get; init; }
    public string? forwardTalkType { get; init; }
    public string? originMsgId { get; init; }
    public string? keyboardUserId { get; init; }
    public int keyboardInsTime { get; init; }
    public int? keyboardTime { get; init; }
    public int message_seq { get; init; }
    public string? avatar { get; init; }
    public string? nickname { get; init; }
    public string? real_file_num { get; init; }
    public string? quote { get; init; }
    public string? manner { get; init; }
    /// <summary>
    /// This and the sections below are all nullable and stay null when their key is missing from
    /// the record.
    /// </summary>
    public MessageExtra? message_extra { get; init; }
    public VoiceInput? voice_input { get; init; }
    public VoiceState? voice_state { get; init; }
    public VoiceCall? voice_call { get; init; }
    public PinVote? pin_vote { get; init; }
    public VoiceHistory? voice_history { get; init; }
    public VoiceCredentials? voice_credentials { get; init; }
    public VoiceBridge? voice_bridge { get; init; }
}

public sealed class MessageExtra
{
    /// <summary>
    /// The class declares no other properties, so [JsonExtensionData] gathers every key of the
    /// message_extra object into this dictionary, with values left as undecoded JsonElements.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? extensionData { get; init; }
}

public sealed class VoiceInput
{
    public string? status { get; init; }
    public int call_id { get; init; }
    public int conversation_id { get; init; }
    public int caller_user_id { get; init; }
    public int invited_id { get; init; }
    public string? session_id { get; init; }
    public string? voice_token { get; init; }
    public string? account_id { get; init; }
    public string? signal_room_id { get; init; }
    public string? media_webrtc_url { get; init; }
    public string? audio_url { get; init; }
    public string? invite_text { get; init; }
    /// <summary>
    /// A string, though similar flags are ints, so the JSON value must also be a string for
    /// deserialization to succeed.
    /// </summary>
    public string? is_group { get; init; }
    public string? nickname { get; init; }
    public string? avatar { get; init; }
    public int duration { get; init; }
    public string? ring_deadline_at { get; init; }
    public int phone_ring { get; init; }
    public string? room_right { get; init; }
    public string? room_right_desc { get; init; }
    public int room_sits { get; init; }
    public int admin_min_mic_number { get; init; }
    public int? screen_shared { get; init; }
}

public sealed class VoiceState
{
    public string? status { get; init; }
    public int call_id { get; init; }
    public int duration { get; init; }
    public int room_sits { get; init; }
    public string? room_right { get; init; }
    public int? screen_shared { get; init; }
    public int? phone_ring { get; init; }
}

public sealed class VoiceCall
{
    public string? status { get; init; }
    public int call_id { get; init; }
    public int caller_user_id { get; init; }
    public int invited_id { get; init; }
    public string? nickname { get; init; }
    public string? avatar { get; init; }
    public int duration { get; init; }
    public int? phone_ring { get; init; }
}

public sealed class VoiceHistory
{
    public string? status { get; init; }
    public int duration { get; init; }
    public string? duration_desc { get; init; }
}

public sealed class VoiceCredentials
{
    public string? translator_username { get; init; }
    public int expires_in { get; init; }
}

public sealed class VoiceBridge
{
    public string? media_webrtc_url { get; init; }
    public string? audio_url { get; init; }
    public int mute { get; init; }
    public string? lkroom { get; init; }
    public int token_expires { get; init; }
}
