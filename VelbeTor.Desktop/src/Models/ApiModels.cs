/*
 * Defines the JSON shapes the desktop client exchanges with its server and websocket: request
 * bodies, response bodies and the nested message payloads. Nearly all types are plain property
 * bags. Each member's wire name comes from the serializer's naming policy unless a
 * JsonPropertyName attribute pins it. A few members carry logic that callers depend on:
 * MessageRecordsResponse.HasNextPage decides whether another page of history exists, and
 * GroupDetailResponse.IsManager reads a flag out of unmatched JSON properties. Initializer
 * defaults are what a deserialized object keeps when the server omits a field, and what a request
 * sends when the caller leaves a field unset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// Stands for a call with no body fields. Instance is a single shared object, which is workable
/// because the type has no state that could change.
/// </summary>
public sealed class EmptyRequest
{
    public static readonly EmptyRequest Instance = new();
}

/// <summary>
/// Has no members, so deserializing a response into it keeps none of the body's fields.
/// </summary>
public sealed class EmptyResponse;

public sealed class ApiError
{
    public int Code { get; set; }

    public string? Message { get; set; }
}

public sealed class AuthRequest
{
    public string Mobile { get; set; } = "";

    public string Password { get; set; } = "";

    /// <summary>
    /// Defaults to "web", so a request whose caller never sets a platform still carries one.
    /// </summary>
    public string Platform { get; set; } = "web";

    /// <summary>
    /// Omitted from the JSON when null, so a request with no nickname sends no nickname field at
    /// all.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Nickname { get; set; }
}

public sealed class AuthResponse
{
    public string Type { get; set; } = "";

    public string AccessToken { get; set; } = "";

    public int ExpiresIn { get; set; }

    /// <summary>
    /// Nullable: a response without a refresh token leaves this null, and RefreshExpiresIn then
    /// stays 0.
    /// </summary>
    public string? RefreshToken { get; set; }

    public int RefreshExpiresIn { get; set; }
}

public sealed class RefreshTokenRequest
{
    public string RefreshToken { get; set; } = "";
}

public sealed class SsoConfigResponse
{
    public bool Enabled { get; set; }

    public string Issuer { get; set; } = "";

    public string AppClientId { get; set; } = "";

    /// <summary>客户端是否仍展示本地登录。</summary>
    public bool LocalLoginAllowed { get; set; } = true;

    /// <summary>
    /// Like LocalLoginAllowed, this defaults to true, so a config response that omits the field
    /// keeps local registration allowed.
    /// </summary>
    public bool LocalRegisterAllowed { get; set; } = true;

    public string AccountUrl { get; set; } = "";
}

public sealed class SsoTokenRequest
{
    public string AccessToken { get; set; } = "";
}

public sealed class SsoStatusResponse
{
    public bool Enabled { get; set; }

    public bool Bound { get; set; }

    public string AccountUrl { get; set; } = "";
}

public sealed class UserInfo
{
    public int Uid { get; set; }

    public string Nickname { get; set; } = "";

    public string Avatar { get; set; } = "";

    public int Gender { get; set; }

    public string Motto { get; set; } = "";

    public string Mobile { get; set; } = "";
}

public sealed class UserSettingResponse
{
    /// <summary>
    /// Starts as an empty object, so a response that lacks the field still yields a non-null
    /// UserInfo.
    /// </summary>
    public UserInfo UserInfo { get; set; } = new();
}

public sealed class UserDetailUpdateRequest
{
    public int Gender { get; set; }

    public string Avatar { get; set; } = "";

    public string Nickname { get; set; } = "";

    public string Motto { get; set; } = "";

    public string Birthday { get; set; } = "";
}

public sealed class UserDetailResponse
{
    public int Id { get; set; }

    public int Gender { get; set; }

    public string Mobile { get; set; } = "";

    public string Nickname { get; set; } = "";

    public string Avatar { get; set; } = "";

    public string Motto { get; set; } = "";

    public string Birthday { get; set; } = "";
}

public sealed class PasswordUpdateRequest
{
    public string OldPassword { get; set; } = "";

    public string NewPassword { get; set; } = "";
}

public sealed class TalkSessionItem
{
    public int Id { get; set; }

    public int TalkMode { get; set; }

    public int ToFromId { get; set; }

    public int IsTop { get; set; }

    public int IsDisturb { get; set; }

    public int IsOnline { get; set; }

    public int IsRobot { get; set; }

    public int UnreadNum { get; set; }

    public string Name { get; set; } = "";

    public string Avatar { get; set; } = "";

    public string Remark { get; set; } = "";

    public string MsgText { get; set; } = "";

    public string UpdatedAt { get; set; } = "";
}

public sealed class TalkSessionListResponse
{
    public List<TalkSessionItem> Items { get; set; } = [];
}

public sealed class TalkTarget
{
    public int TalkMode { get; set; }

    public int ToFromId { get; set; }
}

public sealed class TalkSessionActionRequest
{
    public int TalkMode { get; set; }

    public int ToFromId { get; set; }

    public int Action { get; set; }
}

/// <summary>按会话拉聊天记录；传 CursorToken 时按业务键分页，旧客户端继续使用 Cursor。</summary>
public sealed class MessageRecordsRequest
{
    public int TalkMode { get; set; }

    public int ToFromId { get; set; }

    public int Cursor { get; set; }

    /// <summary>
    /// Dropped from the JSON when null; Cursor beside it is always written, as 0 when unset.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CursorToken { get; set; }

    /// <summary>
    /// HasNextPage on the response takes a limit argument and treats a page shorter than that limit
    /// as the last one.
    /// </summary>
    public int Limit { get; set; }
}

public sealed class FileDownloadLinkRequest
{
    public string Path { get; set; } = "";
    public string MsgId { get; set; } = "";
    public int TalkMode { get; set; }
}

/// <summary>
/// Positional record with a nullable Url, so a response without a link deserializes with Url null.
/// </summary>
public sealed record FileDownloadLinkResponse(string? Url);

public sealed class MessageSearchRequest
{
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
    public long UntilId { get; set; }
    public int MsgType { get; set; }
    /// <summary>
    /// Limit and Page default to 10 and 1, so an untouched request asks for the first page of ten
    /// results.
    /// </summary>
    public int Limit { get; set; } = 10;
    public int Page { get; set; } = 1;
    public string? Keyword { get; set; }
    public string? Date { get; set; }
    public string Query { get; set; } = "";
    public string? CursorToken { get; set; }
}

public sealed class MessageSyncRequest
{
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
    public long BeginId { get; set; }
    public int Limit { get; set; } = 10;
    public int MsgType { get; set; }
    public int ViewType { get; set; }
    public string? Cursor { get; set; }
}

public sealed class MessageSyncPage
{
    public List<MessageSyncEvent> Items { get; set; } = [];
    /// <summary>Where the next sync starts; ChatHub keeps it per user.</summary>
    public string Cursor { get; set; } = "";
    public bool HasMore { get; set; }
    /// <summary>The cursor was too old: the server sent its head instead of events.</summary>
    public bool Reset { get; set; }
    public int Size { get; set; }
    public long MaxId { get; set; }
    public int PageSize { get; set; }
}

public sealed class BlockContactRequest
{
    public int UserId { get; set; }
    public bool Blocked { get; set; }
}

/// <summary>
/// Items is nullable: when "items" is missing the record holds null, not an empty list, so readers
/// must check for null.
/// </summary>
public sealed record BlockedContactsResponse(
    [property: JsonPropertyName("items")] IReadOnlyList<BlockedContact>? Items);

/// <summary>
/// Every field is pinned to a snake_case JSON name; only Remark may be null.
/// </summary>
public sealed record BlockedContact(
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("remark")] string? Remark,
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("avatar")] string Avatar);

/// <summary>
/// Carries a numeric Cursor and string cursor fields side by side, plus an optional server flag
/// that says whether more pages exist.
/// </summary>
public sealed class MessageRecordsResponse
{
    public IReadOnlyList<MessageRecord> Items { get; set; } = [];
    public int Size { get; set; }
    public string? NextCursor { get; set; }
    public int Cursor { get; set; }
    public string? CursorToken { get; set; }
    /// <summary>
    /// Mapped explicitly to has_next_page and nullable, so a missing field reads as null and makes
    /// HasNextPage fall back to its own estimate.
    /// </summary>
    [JsonPropertyName("has_next_page")]
    public bool? HasNext { get; set; }
    /// <summary>Server flag when present; otherwise a full page whose cursor moved.</summary>
    public bool HasNextPage(int limit, int requestCursor = -1, string? requestCursorToken = null) =>
        HasNext ?? (Items.Count >= limit && (Cursor != requestCursor || CursorToken != requestCursorToken));
}

/// <summary>
/// Every parameter has a default, so a caller sets only the fields one message kind uses, e.g. new
/// MessageExtra(Url: u, Width: 640, Height: 480).
/// </summary>
public sealed record MessageExtra(
    string? Content = null,
    int EditRevision = 0,
    string? Name = null,
    long Size = 0,
    string? Url = null,
    int Width = 0,
    int Height = 0,
    string? Lang = null,
    string? Code = null,
    string? Title = null,
    string? OwnerName = null,
    string? OldOwnerName = null,
    string? NewOwnerName = null,
    List<ExtraMember>? Members = null,
    List<ExtraForwardRecord>? Records = null,
    List<ExtraMixedItem>? Items = null)
{
    /// <summary>
    /// Name and Size are redeclared with setters and initialized from the constructor parameters,
    /// so unlike the other members they can be assigned after construction.
    /// </summary>
    public string? Name { get; set; } = Name;
    public long Size { get; set; } = Size;
}

public sealed record ExtraMember(
    [property: JsonPropertyName("id")] long? Id,
    [property: JsonPropertyName("nickname")] string? Nickname,
    [property: JsonPropertyName("avatar_url")] string? AvatarUrl);

public sealed record ExtraForwardRecord(
    [property: JsonPropertyName("content")] string? Content,
    [property: JsonPropertyName("file_type")] int? FileType)
{
    /// <summary>
    /// Sits outside the constructor as an init-only property; it is still read from "nickname" when
    /// deserialized.
    /// </summary>
    [JsonPropertyName("nickname")] public string? Nickname { get; init; }
}

public sealed record ExtraMixedItem(
    [property: JsonPropertyName("type")] JsonElement Type,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("content")] string? Content);

public sealed class SendTextRequest
{
    /// <summary>
    /// Defaults to 1 while every other number here starts at 0, so a request that never sets it
    /// still carries mode 1.
    /// </summary>
    public int TalkMode { get; set; } = 1;
    public int ToFromId { get; set; }
    public string Text { get; set; } = "";
    /// <summary>
    /// Set by the sender (content and mentions). No ignore condition applies here, so "body": null
    /// is still written.
    /// </summary>
    public TextBody? Body { get; set; }
    public IReadOnlyList<int>? Mentions { get; set; }
    public MessageQuote? Quote { get; set; }
    public string? QuoteId { get; set; }
    /// <summary>
    /// ClientRequestId and MsgId start as empty strings, so when unset they are sent as "" rather
    /// than null.
    /// </summary>
    public string ClientRequestId { get; set; } = "";
    public string MsgId { get; set; } = "";
}

public sealed class TextBody
{
    public string Content { get; set; } = "";
    /// <summary>
    /// Dropped when null, unlike SendTextRequest.Mentions, which has no ignore condition.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? Mentions { get; set; }
}

/// <summary>
/// The first four members have pinned snake_case names; ToFromId, Body and ClientRequestId take
/// their names from the serializer's naming policy instead.
/// </summary>
public sealed class SendFileRequest
{
    [JsonPropertyName("talk_mode")]
    public int TalkMode { get; set; }

    [JsonPropertyName("receiver_id")]
    public int ReceiverId { get; set; }

    [JsonPropertyName("file_id")]
    public string FileId { get; set; } = "";

    [JsonPropertyName("extra")]
    public MessageExtra? Extra { get; set; }

    public int ToFromId { get; set; }

    public FileBody? Body { get; set; }

    public string ClientRequestId { get; set; } = "";
}

public sealed class UploadInitRequest
{
    public string FilePath { get; set; } = "";
    public long SplitSize { get; set; }
    public long SplitIndex { get; set; }
    public string FileExt { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public long FileSize { get; set; }
    public string FileMime { get; set; } = "";
    public string FileName { get; set; } = "";
}

/// <summary>
/// UploadId and Key are bound through the constructor; ShardSize is init-only and stays 0 when the
/// response omits it.
/// </summary>
public sealed record UploadInitResponse(string UploadId, string Key)
{
    public int ShardSize { get; init; }
}

public sealed class UploadPartResponse
{
    public string Etag { get; set; } = "";
    public int PartNumber { get; set; }
}

public sealed class UserIdRequest
{
    public int UserId { get; set; }
}

public sealed class ContactDetailResponse
{
    public int UserId { get; set; }
    public string? Nickname { get; set; }
    public string? Avatar { get; set; }
    public string? Motto { get; set; }
    public int Gender { get; set; }
    public string? Remark { get; set; }
    public int IsFriend { get; set; }
    public int IsStranger { get; set; }
    public string ContactRemark { get; set; } = "";
    public int Relation { get; set; }
}

public sealed class ContactRemarkRequest
{
    public int Id { get; set; }
    public string Remark { get; set; } = "";
    public int UserId { get; set; }
}

public sealed class OnlineStatusResponse
{
    public bool IsOnline { get; set; }
    public string? OnlineStatus { get; set; }
}

public sealed class GroupIdRequest
{
    public int GroupId { get; set; }
}

public sealed class GroupDetailResponse
{
    public int GroupId { get; set; }
    public string GroupName { get; set; } = "";
    public string GroupAvatar { get; set; } = "";
    public string GroupProfile { get; set; } = "";
    public int IsDisturb { get; set; }
    public int IsTop { get; set; }
    public bool IsBlock { get; set; }
    public int IsMute { get; set; }
    public string GroupNickname { get; set; } = "";

    /// <summary>
    /// Collects every JSON property that no other member of this class matches, keyed by its JSON
    /// name; it stays null when there are none.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public bool IsManager =>
        Extra != null
        && Extra.TryGetValue("is_manager", out var v)
        && v.ValueKind is JsonValueKind.True;
}

public sealed class GroupMemberListResponse
{
    [JsonPropertyName("items")]
    public List<GroupMemberItem> Items { get; set; } = [];
}

public sealed class GroupCreateRequest
{
    public string Name { get; set; } = "";
    /// <summary>
    /// MemberIds is nullable while UserIds starts as an empty list, so only UserIds is guaranteed
    /// to be non-null.
    /// </summary>
    public List<int>? MemberIds { get; set; }
    public List<int> UserIds { get; set; } = [];
}

public sealed class GroupCreateResponse
{
    public int GroupId { get; set; }
}

public sealed class SendImageRequest
{
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
    public string Url { get; set; } = "";
    public SendFileRequest? File { get; set; }
    public ImageBody? Body { get; set; }
    public string ClientRequestId { get; set; } = "";
}

public sealed class MessageRevokeRequest
{
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
    public string? MsgId { get; set; }
}

public sealed class MessageEditRequest
{
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
    public string MsgId { get; set; } = "";
    public string Content { get; set; } = "";
}

/// <summary>
/// Every string is nullable and Repeated is a nullable bool, so missing fields deserialize as null;
/// only Size is a plain int, which reads 0 when absent.
/// </summary>
public sealed record UploadImageResponse(
    string? Url,
    string? Path,
    string? Src,
    string? Enlarge,
    string? Name,
    int Size,
    bool? Repeated,
    string? Filepath,
    string? FileName);

public sealed class ChatImageResponse
{
    public string Url { get; init; } = "";
}

public sealed record ContactListResponse(
    [property: JsonPropertyName("items")] List<ContactItem>? Items);

public sealed class ContactSearchRequest
{
    [JsonPropertyName("mobile")]
    public string Mobile { get; set; } = "";
}

public sealed class ContactSearchResponse
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Avatar { get; set; } = "";
    public int Gender { get; set; }
    public string Mobile { get; set; } = "";
    public string Motto { get; set; } = "";
    public bool IsFriend { get; set; }
    public int UserId { get; set; }
}

public sealed class ContactApplyCreateRequest
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("remark")]
    public string Remark { get; set; } = "";
}

public sealed class ContactApplyListResponse
{
    public List<ContactApplyItem> Items { get; set; } = [];
}

public sealed class ContactApplyActionRequest
{
    public int ApplyId { get; set; }
    public string? Remark { get; set; }
    public string? Group { get; set; }
}

public sealed class UnreadNumResponse
{
    public int UnreadNum { get; set; }
}

public sealed record GroupListResponse
{
    public List<GroupItem> Items { get; set; } = new();
}

public sealed class GroupItem
{
    public int GroupId { get; set; }
    public string GroupName { get; set; } = "";
    public string Avatar { get; set; } = "";
    public string Profile { get; set; } = "";
    public int Leader { get; set; }
    public int CreatorId { get; set; }
}

/// <summary>
/// Data and Payload are typed object, so System.Text.Json writes whatever runtime type is assigned
/// to them, not an empty object.
/// </summary>
public sealed class WsOutFrame
{
    public string Event { get; set; } = "";
    public object? Data { get; set; }
    public object? Payload { get; set; }
}

public sealed record WsKeyboardOut {
    public int ToFromId { get; set; }
}

/// <summary>
/// Property names are lowercase as written and reach the JSON that way unless the serializer's
/// naming policy changes them.
/// </summary>
public sealed class AuthUserModel
{
    public int id { get; init; }
    public string? mobile { get; init; }
    public string? nickname { get; init; }
    public string? avatar { get; init; }
}

public sealed class AuthToken
{
    public string access_token { get; init; } = "";
    public string refresh_token { get; init; } = "";
    public long expires_in { get; init; }
}

public sealed class UserSettingInfo
{
    [JsonPropertyName("system_theme_mode")]
    public string? SystemThemeMode { get; set; }
}

public sealed class SsoStatusTokenPayload
{
    [JsonPropertyName("sso_available")]
    public bool SsoAvailable { get; set; }
}

public sealed class SsoSettingResponse
{
    public bool Status { get; set; }
    public System.Collections.Generic.List<SsoConfigResponse> Config { get; set; } = new();
}

public sealed class TalkSessionCreateRequest
{
    /// <summary>
    /// Both ids are init-only ints that default to 0, so a request that sets only one of them sends
    /// the other as 0.
    /// </summary>
    public int friend_id { get; init; }
    public int group_id { get; init; }
}

public sealed class TalkSessionCreateResponse
{
    public int id { get; init; }
    public string sessionId { get; init; } = "";
}

public sealed class PinVote
{
    public string? vote_id { get; init; }
}

/// <summary>
/// Uses talk_type and receiver_id as wire names, unlike the TalkMode/ToFromId pair in the other
/// talk requests.
/// </summary>
public sealed record TalkSessionDeleteRequest(
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId);

public sealed record TalkSessionSetDisturbRequest(
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("status")] int Status);

public sealed class OnlineStatusUser
{
    public int id { get; init; }
    public string nickname { get; init; } = "";
    public string? avatar { get; init; }
    public string? signature { get; init; }
    public int status { get; init; }
}

public sealed record FileUploadTicket(
    [property: JsonPropertyName("input_id")] int InputId,
    [property: JsonPropertyName("drive")] int Drive,
    [property: JsonPropertyName("upload_type")] int UploadType,
    [property: JsonPropertyName("security_enable")] int SecurityEnable,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("upload_id")] string? UploadId,
    [property: JsonPropertyName("split_size")] long SplitSize);

public sealed record DeskLink(
    [property: JsonPropertyName("uni_im")] string UniIm,
    [property: JsonPropertyName("auth_base")] string AuthBase);

/// <summary>一条聊天记录（records / sync / context 与 im.message 的 body）。</summary>
public sealed class MessageRecord
{
    public string MsgId { get; set; } = "";
    public long Sequence { get; set; }
    public string? SequenceToken { get; set; }
    public int MsgType { get; set; }
    public int FromId { get; set; }
    public string Nickname { get; set; } = "";
    public string Avatar { get; set; } = "";
    public int IsRevoked { get; set; }
    public string SendTime { get; set; } = "";
    /// <summary>
    /// Extra and Quote are held as strings in the model; RawJsonStringConverter decides how they
    /// map to and from the JSON.
    /// </summary>
    [JsonConverter(typeof(RawJsonStringConverter))]
    public string Extra { get; set; } = "";
    [JsonConverter(typeof(RawJsonStringConverter))]
    public string Quote { get; set; } = "";
}

public sealed class FileBody
{
    public string UploadId { get; set; } = "";
}

public sealed record ChatImageRequest(string Reference, bool Thumbnail);

public sealed class GroupMemberItem
{
    public int UserId { get; set; }
    public string Nickname { get; set; } = "";
    public string Remark { get; set; } = "";
    public string Avatar { get; set; } = "";
    public int Leader { get; set; }
}
