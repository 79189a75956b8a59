/*
 * Defines the data shapes the desktop client exchanges with a chat server, along with a few
 * records it keeps locally. Request classes carry what the client sends, and response classes
 * receive the replies. The Ws* classes wrap socket frames and their payloads, and they pin
 * snake_case JSON names with attributes. Classes without attributes depend on whatever naming
 * options the caller's serializer uses. Most strings, lists and nested objects start non-null, so
 * a field missing from incoming JSON leaves an empty value rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// These types have no members, so System.Text.Json writes them as an empty object and reads any
/// object into them.
/// </summary>
public sealed class EmptyRequest;
public sealed class EmptyResponse { }

/// <summary>
/// An exception that carries two integers besides the message; when the caller leaves them out,
/// both stay 0.
/// </summary>
public sealed class ApiError : System.Exception {
    public ApiError(string message, int code = 0, int status = 0) : base(message) {
        Code = code;
        Status = status;
    }

    public int Code { get; }

    public int Status { get; }
}

public sealed class AuthRequest {
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}

public sealed class AuthResponse
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    /// <summary>
    /// Both expiry values are plain ints, so nothing here converts them or checks them against the
    /// current time.
    /// </summary>
    public int ExpiredAt { get; set; }
    public int RefreshExpiredAt { get; set; }
}

public sealed class RefreshTokenRequest
{
    public string RefreshToken { get; set; } = "";
}

public sealed class FileDownloadLinkRequest
{
    public string ObjectName { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a request built without setting this flag sends true.
    /// </summary>
    public bool TargetShowInline { get; set; } = true;
}

public sealed class FileDownloadLinkResponse
{
    public string Url { get; set; } = "";
}

public sealed class UserSettingResponse
{
    public bool Status { get; set; }
    public string Version { get; set; } = "";
    public string NoticeAudioText { get; set; } = "";
    public bool AllowScanEnterpriseWeChat { get; set; }
    public bool RandomAvatarSwitch { get; set; }
    public bool FriendOnlineStatus { get; set; }
    /// <summary>
    /// Starts as an empty map, so lookups work even when the server omits the field; a missing key
    /// still fails the indexer.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> FriendStatusToIcon { get; set; } = new();
    /// <summary>
    /// Starts empty rather than null, so callers can enumerate it without a null check.
    /// </summary>
    public System.Collections.Generic.List<int> MessageRevokeInterval { get; set; } = new();
    /// <summary>
    /// Pre-built so that nested settings can be read without a null check when the reply lacks
    /// them.
    /// </summary>
    public SsoSettingResponse SsoSetting { get; set; } = new();
}

public sealed class SsoConfigResponse
{
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string Type { get; set; } = "";
    public string IconUrl { get; set; } = "";
    public int ViewType { get; set; }
    public string ViewTitle { get; set; } = "";
    public string LoginUrl { get; set; } = "";
}

public sealed class SsoTokenRequest
{
    public string CallbackToken { get; set; } = "";
    public string CallbackUrl { get; set; } = "";
}

public sealed class SsoStatusResponse
{
    public int Status { get; set; }
    public string Token { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class UserDetailUpdateRequest
{
    public string Avatar { get; set; } = "";
    public string Nickname { get; set; } = "";
    public int Gender { get; set; }
    public string Motto { get; set; } = "";
    public string Birthday { get; set; } = "";
}

public sealed class UserDetailResponse
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Avatar { get; set; } = "";
    public int Gender { get; set; }
    public string Mobile { get; set; } = "";
    public string Email { get; set; } = "";
    public string Motto { get; set; } = "";
    public string Birthday { get; set; } = "";
}

public sealed class PasswordUpdateRequest
{
    public string OldPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
}

public sealed class TalkSessionItem {
    public int Id { get; set; }
    public int TalkType { get; set; }
    public string? OfficialAccountProsecutionShortCode { get; set; }
    public string Nickname { get; set; } = "";
    public string Avatar { get; set; } = "";
    public string MsgText { get; set; } = "";
    public int UnreadNum { get; set; }
    /// <summary>
    /// Typed as object, so System.Text.Json accepts any JSON shape here and stores it as a
    /// JsonElement that readers must inspect themselves.
    /// </summary>
    public object? RemindAt { get; set; }
    public int DeletedAt { get; set; }
    public int CreatedAt { get; set; }
    public bool IsDisturb { get; set; }
    public bool IsOnline { get; set; }
    public bool IsRobot { get; set; }
    public bool IsTop { get; set; }
    public bool IsAllowUpdateGroupProfile { get; set; }
    public bool IsCachedMessages { get; set; }
}

public sealed class TalkSessionListResponse
{
    public System.Collections.Generic.List<TalkSessionItem> Items { get; set; } = new();
}

public sealed class TalkTarget
{
    public int Id { get; set; }
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
    public int SenderId { get; set; }
}

public sealed class TalkSessionActionRequest
{
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
}

public sealed class MessageRecordsRequest
{
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
    /// <summary>
    /// Both bounds are nullable strings, so a caller can leave either one unset instead of sending
    /// a numeric sentinel.
    /// </summary>
    public string? StartSequence { get; set; }
    public string? EndSequence { get; set; }
    /// <summary>
    /// Limit has no default and is 0 unless the caller sets it.
    /// </summary>
    public int Limit { get; set; }
    public int UserId { get; set; }
}

public sealed class MessageSearchRequest
{
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
    public string Keyword { get; set; } = "";
    public int MsgType { get; set; }
    /// <summary>
    /// Page and PageSize start at 0 unless set; this class supplies no paging defaults.
    /// </summary>
    public int Page { get; set; }
    public int PageSize { get; set; }
}

public sealed class MessageSyncRequest
{
    /// <summary>
    /// Sequences travel as a string, and the default "0" is sent when the caller sets nothing.
    /// </summary>
    public string MinSequences { get; set; } = "0";
    public int GroupId { get; set; }
}

public sealed class MessageFavoriteQuery
{
    public int Page { get; set; }
    public int PageSize { get; set; }
}

public sealed class MessageFavoritePage
{
    /// <summary>
    /// Initialised to an empty array, so a reply without ids still gives a Length of 0.
    /// </summary>
    public int[] Ids { get; set; } = Array.Empty<int>();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPage { get; set; }
}

public sealed class MessageSyncPage
{
    /// <summary>
    /// Sequence values are strings here, matching MinSequences in the sync request.
    /// </summary>
    public string[] Sequences { get; set; } = Array.Empty<string>();
    public int Page { get; set; }
    public int Limit { get; set; }
}

public sealed class BlockContactRequest
{
    public int Id { get; set; }
}

public sealed class BlockedContactsResponse
{
    public System.Collections.Generic.List<UserInfo> Items { get; set; } = new();
}

public sealed class MessageRecordsResponse
{
    /// <summary>
    /// Records stay untyped: each element deserializes to a JsonElement, and its fields must be
    /// read by hand.
    /// </summary>
    public object[] Items { get; set; } = Array.Empty<object>();
}

public sealed class MessageExtra
{
    /// <summary>
    /// Both parts are optional; a message without a quote or voice input leaves them null.
    /// </summary>
    public MessageQuote? Quote { get; set; }
    public VoiceInput? VoiceInput { get; set; }
}

public sealed class VoiceInput
{
    public int Method { get; set; }
    public int CallId { get; set; }
    public int DataType { get; set; }
    /// <summary>
    /// Data is a string whose encoding this class does not define; DataType travels beside it.
    /// </summary>
    public string Data { get; set; } = "";
}

public sealed class VoiceState
{
    public string State { get; set; } = "";
    public int CallId { get; set; }
}

public sealed class VoiceCall
{
    public int CallId { get; set; }
    public string Mode { get; set; } = "";
    public int HangupBy { get; set; }
    public int Duration { get; set; }
    public int ConnectAt { get; set; }
    public int HangupAt { get; set; }
}

public sealed class VoiceHistory
{
    public int CallId { get; set; }
    public int Mode { get; set; }
    public int HangupBy { get; set; }
    public int Duration { get; set; }
    public int ConnectAt { get; set; }
    public int HangupAt { get; set; }
    public int UpdatedAt { get; set; }
}

public sealed class VoiceCredentials
{
    public int CallId { get; set; }
    public string Token { get; set; } = "";
    public string Server { get; set; } = "";
    public int Room { get; set; }
}

public sealed class VoiceBridge
{
    public string Url { get; set; } = "";
    /// <summary>
    /// Credentials start as an empty object, so Server and Token read as empty strings until they
    /// are filled.
    /// </summary>
    public VoiceCredentials Credentials { get; set; } = new();
}

public sealed class SendTextRequest
{
    public int Id { get; set; }
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
    public int MsgType { get; set; }
    public string MsgId { get; set; } = "";
    /// <summary>
    /// The timestamp is a long, while the other time fields in this file are ints.
    /// </summary>
    public long Timestamp { get; set; }
    public string? Content { get; set; }
    public MessageQuote? Quote { get; set; }
}

public sealed class MessageQuote
{
    /// <summary>
    /// Quote ids are ints, whereas the send, revoke and edit requests carry MsgId as a string.
    /// </summary>
    public int MsgId { get; set; }
    public int MsgSequence { get; set; }
    public int OriginalMsgId { get; set; }
}

public sealed class SendFileRequest
{
    public int Id { get; set; }
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
    public int MsgType { get; set; }
    public string MsgId { get; set; } = "";
    public long Timestamp { get; set; }
    /// <summary>
    /// UploadId is nullable; it is left null when no upload came before the send.
    /// </summary>
    public string? UploadId { get; set; }
}

public sealed class MessageDeleteRequest
{
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
    public string MsgId { get; set; } = "";
    /// <summary>
    /// The timestamps in this request are strings, not the ints used by the session items.
    /// </summary>
    public string UpdatedAt { get; set; } = "";
    public string DeletedAt { get; set; } = "";
}

public sealed class UploadInitRequest
{
    public int Id { get; set; }
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
    public int MsgType { get; set; }
    public string MsgId { get; set; } = "";
    public long Timestamp { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// ChunkSize, ChunkIndex and ChunkNum all default to 0 and must be set by the caller.
    /// </summary>
    public int ChunkSize { get; set; }
    public int ChunkIndex { get; set; }
    public int ChunkNum { get; set; }
}

public sealed class UploadInitResponse
{
    public bool IsUploaded { get; set; }
    public string UploadId { get; set; } = "";
    /// <summary>
    /// SavedName is nullable here but non-null in UploadPartResponse.
    /// </summary>
    public string? SavedName { get; set; }
}

public sealed class UploadPartResponse
{
    public bool IsUploaded { get; set; }
    public string SavedName { get; set; } = "";
}

public sealed class UserIdRequest
{
    public int UserId { get; set; }
}

public sealed class ContactDetailResponse
{
    /// <summary>
    /// TalkType defaults to 1, unlike the other classes, where it starts at 0.
    /// </summary>
    public int TalkType { get; set; } = 1;
    public int UserId { get; set; }
    public int ReceiverId { get; set; }

    /// <summary>
    /// ReceiverId wins when it is positive; otherwise UserId is used. For example, ReceiverId 7
    /// with UserId 42 gives 7, and ReceiverId 0 gives 42. JsonIgnore keeps this derived value out
    /// of JSON in both directions.
    /// </summary>
    [JsonIgnore]
    public int RecipientId => ReceiverId > 0 ? ReceiverId : UserId;
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Avatar { get; set; } = "";
    public int Gender { get; set; }
    public string Mobile { get; set; } = "";
    public string Email { get; set; } = "";
    public string Motto { get; set; } = "";
    public bool IsOnline { get; set; }
    public string Remark { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// These flags are nullable, so a field missing from the reply stays null and can be told apart
    /// from an explicit false.
    /// </summary>
    public bool? IsFriend { get; set; }
    public bool? IsDisturb { get; set; }
    public bool? IsRobot { get; set; }
    public bool? IsBlock { get; set; }
    public bool? IsShowGroupOldNickname { get; set; }
    public string GroupNickname { get; set; } = "";

    /// <summary>
    /// If Nickname is null or empty, Username is used, which may itself be empty. This getter has
    /// no JsonIgnore, so System.Text.Json writes it on output but never reads it back.
    /// </summary>
    public string Title => !string.IsNullOrEmpty(Nickname) ? Nickname : Username;
}

public sealed class GroupIdRequest
{
    public int Id { get; set; }
}

public sealed class GroupMemberListResponse
{
    public List<UserInfo> Items { get; set; } = new();
}

public sealed class GroupCreateRequest
{
    public string Name { get; set; } = "";
    public string Intro { get; set; } = "";
    public string Avatar { get; set; } = "";
    public List<int> Ids { get; set; } = new();
}

public sealed class SendImageRequest
{
    public int Id { get; set; }
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
    /// <summary>
    /// Defaults MsgType to 2, so an image request needs no explicit type.
    /// </summary>
    public int MsgType { get; set; } = 2;
    public string MsgId { get; set; } = "";
    public long Timestamp { get; set; }

    public string? FileName { get; set; }

    /// <summary>
    /// FileName and Seq are nullable and left null unless the caller sets them.
    /// </summary>
    public string? Seq { get; set; }
}

public sealed class MessageRevokeRequest
{
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
    public string MsgId { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}

public sealed class MessageEditRequest
{
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
    public string MsgId { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public string Content { get; set; } = "";
}

public sealed class MessageEdit
{
    public int Id { get; set; }
    public string MsgId { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string Content { get; set; } = "";
}

public sealed class UploadImageResponse
{
    public string SavedName { get; set; } = "";
}

/// <summary>
/// A memberless body type that serializes to an empty object.
/// </summary>
public sealed class ChatImageRequest { }

public sealed class ChatImageResponse
{
    public string FileName { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class ContactListResponse
{
    public List<UserInfo> Items { get; set; } = new();
}

public sealed class ContactSearchRequest
{
    public string Mobile { get; set; } = "";
}

public sealed class ContactApplyCreateRequest
{
    public int UserId { get; set; }
    public string Remark { get; set; } = "";
}

public sealed class ContactApplyListResponse
{
    public List<ContactApplyRecord> Items { get; set; } = new();
    /// <summary>
    /// The unread count comes alongside the records and is not derived from Items.
    /// </summary>
    public int ApplyUnreadNum { get; set; }
}

public sealed class ContactApplyActionRequest
{
    public int ApplyId { get; set; }
}

public sealed class GroupListResponse
{
    public List<GroupUser> Items { get; set; } = new();
}

public sealed class WsFrame
{
    /// <summary>
    /// Incoming frames keep Content as a raw JsonElement, so a handler can choose a payload type
    /// from Event before deserializing. Content stays null when the frame has none.
    /// </summary>
    [JsonPropertyName("event")]
    public string Event { get; set; } = "";

    [JsonPropertyName("content")]
    public JsonElement? Content { get; set; }
}

public sealed class WsOutFrame
{
    [JsonPropertyName("event")]
    public string Event { get; set; } = "";

    /// <summary>
    /// Declared as object, so System.Text.Json serializes the runtime type; payload classes such as
    /// WsImMessagePayload therefore write their own attributed names.
    /// </summary>
    [JsonPropertyName("content")]
    public object? Content { get; set; }
}

public sealed class WsConnectPayload
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";
}

public sealed class WsImMessagePayload
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("receiver_id")]
    public int ReceiverId { get; set; }

    /// <summary>
    /// Text, MarkDown and File are all nullable; a frame normally sets only the ones its content
    /// needs.
    /// </summary>
    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("mark_down")]
    public string? MarkDown { get; set; }

    [JsonPropertyName("file")]
    public string? File { get; set; }
}

public sealed class WsRevokePayload
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("receiver_id")]
    public int ReceiverId { get; set; }

    [JsonPropertyName("msg_id")]
    public string MsgId { get; set; } = "";

    /// <summary>
    /// UpdatedAt is a string here, matching the HTTP revoke request.
    /// </summary>
    [JsonPropertyName("updated_at")]
    public string UpdatedAt { get; set; } = "";
}

public sealed class WsKeyboardPayload
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("receiver_id")]
    public int ReceiverId { get; set; }
}

public sealed class WsContactStatusPayload
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("is_online")]
    public bool IsOnline { get; set; }
}

/// <summary>
/// Keeps the tokens and user identity together with the last open talk (type, receiver, nickname,
/// avatar), so all of them can be saved and restored as one object. Null ServerUrl and null
/// PendingWindowKind mean neither was set.
/// </summary>
public sealed class StoredSession
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public int Id { get; set; }
    public string Nickname { get; set; } = "";
    public string Avatar { get; set; } = "";
    public string? ServerUrl { get; set; }
    public int TalkType { get; set; }
    public int ReceiverId { get; set; }
    public string TalkNickname { get; set; } = "";
    public string TalkAvatar { get; set; } = "";
    public ChatWindowKind? PendingWindowKind { get; set; }
}

public sealed class AppSettings
{
    /// <summary>
    /// Holds one flag, which is false by default.
    /// </summary>
    public bool NotifyMuted { get; set; }
}
