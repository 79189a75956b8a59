/*
 * Declares shape-only classes that carry request bodies, response payloads and WebSocket frame
 * contents as JSON through System.Text.Json; none of them holds logic or shared state. String and
 * list properties get initial values, so a field absent from a payload leaves an empty string or
 * empty list rather than null. Properties typed with ? stay null when absent. WsFrame pairs an
 * event name with an undecoded JSON element, and the Ws*Payload classes give typed shapes for
 * individual frame payloads.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

public sealed class SsoConfigResponse
{
    public bool SsoEnabled { get; set; }
    /// <summary>
    /// SsoUrl and SsoParentKey are nullable and stay null when the payload omits them, whereas
    /// SsoChildKey falls back to an empty string.
    /// </summary>
    public string? SsoUrl { get; set; }
    public string SsoChildKey { get; set; } = "";
    public string? SsoParentKey { get; set; }
}

public sealed class SsoTokenRequest
{
    public string Token { get; set; } = "";
    /// <summary>
    /// Device defaults to "desktop", so a caller only needs to set Token; FcmToken and ApnsId go
    /// out as empty strings unless assigned.
    /// </summary>
    public string Device { get; set; } = "desktop";
    public string FcmToken { get; set; } = "";
    public string ApnsId { get; set; } = "";
}

public sealed class SsoStatusResponse
{
    public int Status { get; set; }
}

public sealed class UserDetailUpdateRequest
{
    /// <summary>
    /// Every field is nullable, so a caller can set only the ones it wants and leave the rest null.
    /// </summary>
    public string? Avatar { get; set; }
    public string? Nickname { get; set; }
    public string? Signature { get; set; }
}

public sealed class UserDetailResponse
{
    public long Id { get; set; }
    public string Nickname { get; set; } = "";
    public string? Avatar { get; set; }
}

public sealed class PasswordUpdateRequest
{
    public string Password { get; set; } = "";
    /// <summary>
    /// Unlike Password, this is nullable, so a request can be built without it and it then stays
    /// null.
    /// </summary>
    public string? Oldpassword { get; set; }
}

public sealed class TalkSessionItem
{
    public long Id { get; set; }
    public int TalkType { get; set; }
    public long ReceiverId { get; set; }
    /// <summary>
    /// IsTop and IsDisturb are carried as strings rather than booleans, so comparisons must match
    /// the exact text received.
    /// </summary>
    public string IsTop { get; set; } = "";
    public string IsDisturb { get; set; } = "";
    public string? IsOnline { get; set; }
    public string? Remark { get; set; }
    public string? Name { get; set; }
    public string? Avatar { get; set; }
    /// <summary>
    /// Timestamps here are raw strings; only CreatedAt defaults to empty, and the other two stay
    /// null when absent.
    /// </summary>
    public string? LastDatetime { get; set; }
    public string? LastMsgText { get; set; }
    /// <summary>
    /// MsgId and MsgType are nullable, so a missing value reads as null rather than zero, while
    /// Unread falls back to 0.
    /// </summary>
    public long? MsgId { get; set; }
    public long? MsgType { get; set; }
    public long Unread { get; set; }
    public string? UpdatedAt { get; set; }
    public string CreatedAt { get; set; } = "";
}

public sealed class TalkSessionListResponse
{
    public string? Time { get; set; }
    public int Page { get; set; }
    public int Size { get; set; }
    /// <summary>
    /// Initialized so a page with no items yields an empty list to iterate rather than null.
    /// </summary>
    public List<TalkSessionItem> Items { get; set; } = new();
}

public sealed class TalkTarget
{
    public int TalkType { get; set; }
    public long ReceiverId { get; set; }
}

/// <summary>
/// Has the same TalkType and ReceiverId pair as TalkTarget, so a value of one can be copied field
/// by field into the other.
/// </summary>
public sealed class TalkSessionActionRequest
{
    public int TalkType { get; set; }
    public long ReceiverId { get; set; }
}

// ---------- Messages ----------

public sealed class MessageRecordsRequest
{
    public int TalkType { get; set; }
    public long ReceiverId { get; set; }
    /// <summary>
    /// Cursor, Page, Size and Prepare are all nullable and remain null unless the caller sets them.
    /// </summary>
    public long? Cursor { get; set; }
    public int? Page { get; set; }
    public int? Size { get; set; }
    public PrepareBalanceData? Prepare { get; set; }
}

public sealed class MessageSearchRequest
{
    public int TalkType { get; set; }
    public long ReceiverId { get; set; }
    public string Keyword { get; set; } = "";
    /// <summary>
    /// With these defaults, setting only TalkType, ReceiverId and Keyword asks for page 1 with 10
    /// results.
    /// </summary>
    public int Page { get; set; } = 1;
    public int Size { get; set; } = 10;
}

public sealed class MessageSyncRequest
{
    public long Cursor { get; set; }
    public string Source { get; set; } = "";
}

public sealed class MessageFavoriteQuery
{
    /// <summary>
    /// Defaults to page 1 with 15 items per page.
    /// </summary>
    public int Page { get; set; } = 1;
    public int Size { get; set; } = 15;
}

public sealed class MessageFavoritePage
{
    /// <summary>
    /// Same defaults as MessageFavoriteQuery; here they apply only when a response omits Page or
    /// Size.
    /// </summary>
    public int Page { get; set; } = 1;
    public int Size { get; set; } = 15;
    public int Total { get; set; }
    public List<MessageFavoriteItem> Items { get; set; } = new();
}

public sealed class MessageSyncPage
{
    /// <summary>
    /// MaxId is a plain long, so a missing value reads as 0.
    /// </summary>
    public long MaxId { get; set; }
    public List<EchoMessage> Rows { get; set; } = new();
}

public sealed class BlockContactRequest
{
    public long UserId { get; set; }
}

public sealed class BlockedContactsResponse
{
    public List<PersonalContactInfo> Users { get; set; } = new();
}

public sealed class MessageRecordsResponse
{
    public List<EchoMessage> Rows { get; set; } = new();
    /// <summary>
    /// The three cursor fields are nullable and stay null when absent, so "not sent" can be told
    /// apart from 0.
    /// </summary>
    public long? LastCursor { get; set; }
    public long? NewCursor { get; set; }
    public long? AckSeq { get; set; }
}

public sealed class MessageExtra
{
    /// <summary>
    /// Both nullable; a message without these extras leaves them null.
    /// </summary>
    public int? QuoteId { get; set; }
    public bool? Aggregated { get; set; }
}

public sealed class VoiceInput
{
    public string? RoomName { get; set; }
    public int ReceiverId { get; set; }
    public int? GroupId { get; set; }
    public int MsgType { get; set; }
    public int CallType { get; set; }
    public string? Comment { get; set; }
    public string? ServerUrl { get; set; }
}

public sealed class VoiceState
{
    public int RoomStatus { get; set; }
}

/// <summary>
/// Shares ReceiverId, GroupId, MsgType, CallType and ServerUrl with VoiceInput; VoiceInput adds
/// RoomName and Comment, while this adds CreatedAt as a long.
/// </summary>
public sealed class VoiceCall
{
    public int ReceiverId { get; set; }
    public int? GroupId { get; set; }
    public int MsgType { get; set; }
    public int CallType { get; set; }
    public long CreatedAt { get; set; }
    public string? ServerUrl { get; set; }
}

public sealed class VoiceHistory
{
    public long Id { get; set; }
    public bool MessageAlert { get; set; }
    public string RoomName { get; set; } = "";
    public int CallType { get; set; }
    public int DialTime { get; set; }
    public int Status { get; set; }
    public int UnreadNum { get; set; }
    /// <summary>
    /// CallData is nullable and left null when the entry carries none.
    /// </summary>
    public PointCallDataResponse? CallData { get; set; }
    public int? ManagerId { get; set; }
    public string? CreatedAt { get; set; }
    public string? UpdatedAt { get; set; }
}

public sealed class VoiceCredentials
{
    /// <summary>
    /// State is a plain bool that reads as false when absent; the four string members are nullable
    /// and stay null.
    /// </summary>
    public bool State { get; set; }
    public string? RoomName { get; set; }
    public string? Token { get; set; }
    public string? WsUrl { get; set; }
    public string? Message { get; set; }
}

public sealed class VoiceBridge
{
    public int RoomStatus { get; set; }
    /// <summary>
    /// ExpiredAt and WaitTime read as 0 when absent; Credentials nests the VoiceCredentials shape
    /// and stays null when absent.
    /// </summary>
    public int ExpiredAt { get; set; }
    public int WaitTime { get; set; }
    public VoiceCredentials? Credentials { get; set; }
}

public sealed class SendTextRequest
{
    public int TalkType { get; set; }
    public long ReceiverId { get; set; }
    public string Content { get; set; } = "";
    /// <summary>
    /// Quote is optional; when set it carries the Id and Content pair of MessageQuote.
    /// </summary>
    public MessageQuote? Quote { get; set; }
}

public sealed class MessageQuote
{
    public long Id { get; set; }
    public string Content { get; set; } = "";
}

public sealed class SendFileRequest
{
    public int TalkType { get; set; }
    public long ReceiverId { get; set; }
    /// <summary>
    /// Path, Original and Extension default to empty strings and Size to 0, so any field left unset
    /// goes out as an empty or zero value.
    /// </summary>
    public string Path { get; set; } = "";
    public int Type { get; set; }
    public string Original { get; set; } = "";
    public long Size { get; set; }
    public string Extension { get; set; } = "";
}

public sealed class MessageDeleteRequest
{
    public long? OriginId { get; set; }
}

public sealed class UploadInitResponse
{
    public string FilePath { get; set; } = "";
    public int IsTodayFile { get; set; }
    /// <summary>
    /// Starts empty, so a response without this list reads as no chunks listed; IsTodayFile is an
    /// int, not a bool.
    /// </summary>
    public List<int> UploadedChunks { get; set; } = new();
}

public sealed class UploadPartResponse
{
    /// <summary>
    /// FilePath is nullable here, unlike in UploadInitResponse, so a part response may leave it
    /// null.
    /// </summary>
    public string? FilePath { get; set; }
    public int Process { get; set; }
}

public sealed class UserIdRequest
{
    public long UserId { get; set; }
}

public sealed class ContactDetailResponse
{
    public long UserId { get; set; }
    public string? Remark { get; set; }
}

public sealed class ContactRemarkRequest
{
    public long FriendId { get; set; }
    public string? Remark { get; set; }
}

public sealed class OnlineStatusResponse
{
    /// <summary>
    /// JSON object keys are text, so identifiers used as keys appear as strings; the map starts
    /// empty when the field is missing.
    /// </summary>
    public Dictionary<string, bool> Online { get; set; } = new();
}

public sealed class GroupIdRequest
{
    public int GroupId { get; set; }
}

public sealed class GroupDetailResponse
{
    public int GroupId { get; set; }
    public string GroupName { get; set; } = "";
    public string Profile { get; set; } = "";
    public string Avatar { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public bool IsManager { get; set; }
    /// <summary>
    /// IsDisturb and IsMute are ints while IsManager is a bool; Notice is nullable and stays null
    /// when absent.
    /// </summary>
    public int IsDisturb { get; set; }
    public string VisitCard { get; set; } = "";
    public int IsMute { get; set; }
    public GroupNoticeInfo? Notice { get; set; }
}

public sealed class GroupMemberListResponse
{
    public List<GroupMemberInfo> Items { get; set; } = new();
}

public sealed class GroupCreateRequest
{
    public string GroupName { get; set; } = "";
    public string? GroupAvatar { get; set; }
    public string? Profile { get; set; }
    /// <summary>
    /// Starts empty, so a request sent without adding ids carries an empty array.
    /// </summary>
    public List<long> Ids { get; set; } = new();
}

public sealed class GroupCreateResponse
{
    public int GroupId { get; set; }
}

public sealed class SendImageRequest
{
    public int TalkType { get; set; }
    public long ReceiverId { get; set; }
    public string Path { get; set; } = "";
}

public sealed class MessageRevokeRequest
{
    public int TalkType { get; set; }
    /// <summary>
    /// ReceiverId and GroupId are both nullable, so a request can fill just one of them; MsgId is a
    /// plain long.
    /// </summary>
    public long? ReceiverId { get; set; }
    public long? GroupId { get; set; }
    public long MsgId { get; set; }
}

public sealed class MessageEditRequest
{
    /// <summary>
    /// Unlike in MessageRevokeRequest, ReceiverId here is a non-nullable long.
    /// </summary>
    public int TalkType { get; set; }
    public long ReceiverId { get; set; }
    public long MsgId { get; set; }
    public string Content { get; set; } = "";
}

public sealed class MessageEdit
{
    public long Id { get; set; }
    public string Content { get; set; } = "";
}

public sealed class UploadImageResponse
{
    public string FilePath { get; set; } = "";
}

public sealed class ChatImageRequest
{
    public string Path { get; set; } = "";
}

public sealed class ChatImageResponse
{
    public string ChatFileNameOrPath { get; set; } = "";
}

public sealed class ContactListResponse
{
    public List<PersonalContactInfo> Friends { get; set; } = new();
}

public sealed class ContactSearchRequest
{
    public string Mobile { get; set; } = "";
    /// <summary>
    /// Type has no initializer, so it is 0 unless set.
    /// </summary>
    public int Type { get; set; }
}

public sealed class ContactSearchResponse
{
    /// <summary>
    /// Status arrives as a string here, whereas SsoStatusResponse uses an int.
    /// </summary>
    public string Status { get; set; } = "";
    public int Type { get; set; }
    public List<PersonalContactInfo> Users { get; set; } = new();
}

public sealed class ContactApplyCreateRequest
{
    public int Type { get; set; }
    public long UserId { get; set; }
    public string Remark { get; set; } = "";
    public int Source { get; set; }
}

public sealed class ContactApplyListResponse
{
    public string? Time { get; set; }
    public int Page { get; set; }
    public int Size { get; set; }
    /// <summary>
    /// Paged like TalkSessionListResponse, but the entries sit in Rows rather than Items.
    /// </summary>
    public List<ApplyInfo> Rows { get; set; } = new();
}

public sealed class UnreadNumResponse
{
    public int Unread { get; set; }
}

public sealed class GroupListResponse
{
    public List<GroupInfo> Items { get; set; } = new();
}

/// <summary>
/// One envelope for WebSocket traffic: EventName names the event and Data holds everything else.
/// </summary>
public sealed class WsFrame
{
    /// <summary>
    /// Maps EventName to the "event" key; order -1 places it ahead of Data, whose order defaults to
    /// 0, when serialized.
    /// </summary>
    [JsonPropertyName("event")]
    [JsonPropertyOrder(-1)]
    public string EventName { get; set; } = "";

    /// <summary>
    /// Held as an undecoded JsonElement, so one frame type can carry any payload shape.
    /// </summary>
    public System.Text.Json.JsonElement Data { get; set; }
}

public sealed class WsConnectPayload
{
    /// <summary>
    /// All three values are strings, UserId included, and default to empty.
    /// </summary>
    public string UserId { get; set; } = "";
    public string UserType { get; set; } = "";
    public string SsjJwt { get; set; } = "";
}

public sealed class WsImMessagePayload
{
    public long? MsgId { get; set; }
    public string? Content { get; set; }
    /// <summary>
    /// Typed as object, so System.Text.Json fills it with a JsonElement rather than a number or
    /// string.
    /// </summary>
    public object? QuoteId { get; set; }
}

public sealed class WsRevokePayload
{
    /// <summary>
    /// Values are nullable longs, so a key can be present with a null value.
    /// </summary>
    public Dictionary<string, long?> Data { get; set; } = new();
}

public sealed class WsKeyboardPayload
{
    /// <summary>
    /// Values typed object? are read by System.Text.Json as JsonElement and must be inspected by
    /// kind.
    /// </summary>
    public Dictionary<string, object?> Data { get; set; } = new();
}

public sealed class WsContactStatusPayload
{
    /// <summary>
    /// Both nullable, so a frame missing either field leaves it null; UserId is an int here.
    /// </summary>
    public int? UserId { get; set; }
    public bool? Online { get; set; }
}
