/*
 * Defines the JSON shapes the desktop client exchanges with its server, including event frames for
 * a socket channel, plus the session and settings it stores locally, and gathers them into one
 * source-generated serializer context, ApiJson. The classes only carry properties with defaults.
 * Wire names, name matching and number parsing all come from the options on ApiJson, so a property
 * named ToFromId travels as to_from_id. Serialization through ApiJson metadata covers only the
 * types listed in its JsonSerializable attributes, so each new model needs an entry there too.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// Having no members, these serialize to {}, and reading any JSON object into EmptyResponse
/// succeeds because unknown properties are ignored by default.
/// </summary>
public sealed class EmptyRequest;
public sealed class EmptyResponse;

/// <summary>
/// Because the context allows reading numbers from strings, both "code": 401 and "code": "401"
/// deserialize into Code as 401.
/// </summary>
public sealed class ApiError
{
    public int Code { get; set; }
    public string? Msg { get; set; }
    public string? TraceId { get; set; }
}

public sealed class AuthRequest
{
    public string? Name { get; set; }
    /// <summary>
    /// Password and App start non-null, so a request built with only Name set still sends
    /// "password": "" and "app": "im". Name is null by default and is written as "name": null.
    /// </summary>
    public string Password { get; set; } = "";
    public string App { get; set; } = "im";
}

public sealed class AuthResponse
{
    /// <summary>
    /// A response that omits either token leaves it as an empty string rather than null. Only User
    /// can come back null.
    /// </summary>
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public UserProfile? User { get; set; }
}

public sealed class RefreshTokenRequest
{
    public string RefreshToken { get; set; } = "";
}

public sealed class FileDownloadLinkRequest
{
    public string Url { get; set; } = "";
}

public sealed class FileDownloadLinkResponse
{
    public string DownloadUrl { get; set; } = "";
    public int ExpireIn { get; set; }
}

public sealed class UserSettingResponse
{
    public int MaxSize { get; set; }
}

public sealed class SsoConfigResponse
{
    public string ApiBaseUrl { get; set; } = "";
    public string FrontendBaseUrl { get; set; } = "";
}

public sealed class SsoTokenRequest
{
    public string Code { get; set; } = "";
}

public sealed class SsoStatusResponse
{
    public string Status { get; set; } = "";
    public AuthResponse? Auth { get; set; }
    public string? FailureReason { get; set; }
}

public sealed class UserDetailUpdateRequest
{
    public int Gender { get; set; }
    public string Motto { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>
    /// Nickname is nullable while Motto and Email default to "". A request that leaves it unset
    /// therefore sends "nickname": null, and the other two are sent as empty strings.
    /// </summary>
    public string? Nickname { get; set; }
}

public sealed class UserDetailResponse
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Nickname { get; set; }
    public string Avatar { get; set; } = "";
    public string Motto { get; set; } = "";
    public int Gender { get; set; }
    public string Tel { get; set; } = "";
    public string Email { get; set; } = "";
    public int Status { get; set; }
}

public sealed class PasswordUpdateRequest
{
    public string OldPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
}

public sealed class TalkSessionItem
{
    /// <summary>
    /// A Guid is read from and written as its standard hyphenated string form. A malformed id
    /// string in the response makes deserialization throw a JsonException.
    /// </summary>
    public System.Guid Id { get; set; }
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
    public bool IsTop { get; set; }
    public bool IsDisturb { get; set; }
    public bool IsRobot { get; set; }
    public string? Avatar { get; set; }
    public string? SessionName { get; set; }
    public int RemarkNumber { get; set; }
}

public sealed class TalkSessionListResponse
{
    /// <summary>
    /// An absent "items" field keeps this empty list. An explicit "items": null replaces it with
    /// null, because the serializer assigns the null through the setter.
    /// </summary>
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
}

public sealed class MessageRecordsRequest
{
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
    public int MsgType { get; set; }
    public int Limit { get; set; }
    /// <summary>
    /// Cursor is a long, so large values survive the round trip. With string-number reading, a
    /// quoted value such as "1700000000123" is also accepted.
    /// </summary>
    public long Cursor { get; set; }
    public int ViewType { get; set; }
}

public sealed class MessageFavoriteQuery
{
    public int Limit { get; set; }
    /// <summary>
    /// A query built without setting Page asks for page 1. Limit has no default and is sent as 0
    /// unless set.
    /// </summary>
    public int Page { get; set; } = 1;
}

public sealed class MessageFavoritePage
{
    public List<MessageFavoriteItem> Items { get; set; } = [];
    public int Size { get; set; }
    public int Page { get; set; }
    public int Count { get; set; }
    public int PageSize { get; set; }
}

public sealed class BlockedContactsResponse
{
    public List<BlockedContactItem> Items { get; set; } = [];
}

public sealed class MessageExtra
{
    /// <summary>
    /// The explicit names pin the wire keys, so renaming these C# properties does not change them.
    /// The other properties get their keys from the snake-case policy, e.g. FileSuffix becomes
    /// file_suffix.
    /// </summary>
    [JsonPropertyName("talk_mode")] public int TalkMode { get; set; }
    [JsonPropertyName("to_from_id")] public int ToFromId { get; set; }
    public string? DepartmentId { get; set; }
    public string? Content { get; set; }
    public string? Url { get; set; }
    public string? Size { get; set; }
    public string? Duration { get; set; }
    public string? Drive { get; set; }
    public string? Original { get; set; }
    public string? Code { get; set; }
    public string? Title { get; set; }
    public string? Language { get; set; }
    public int OriginalIndex { get; set; }
    public string? FileSuffix { get; set; }
    public string? FileType { get; set; }
    public string? FileSize { get; set; }
    /// <summary>
    /// The "votes" object is read into a VoiceInput, so only its content and options fields are
    /// kept. Any other keys in it are dropped.
    /// </summary>
    public VoiceInput? Votes { get; set; }
    public int ImType { get; set; }
    public int SysEvtType { get; set; }
    [JsonPropertyName("to_from_name")] public string? ToFromName { get; set; }
    public string? Operate { get; set; }
}

public sealed class VoiceInput
{
    public string Content { get; set; } = "";
    public List<string>? Options { get; set; }
}

public sealed class VoiceState
{
    public string Content { get; set; } = "";
    public List<string>? Options { get; set; }
    public List<int>? Answers { get; set; }
    public bool IsMultiple { get; set; }
    public bool IsAnony { get; set; }
    public bool AnswerVisible { get; set; }
    public bool Voted { get; set; }
    public List<int>? AnswerSelected { get; set; }
    /// <summary>
    /// AnswerMine starts at -1, so a payload without answer_mine leaves -1 rather than the 0 that
    /// an int would otherwise get.
    /// </summary>
    public int AnswerMine { get; set; } = -1;
    public int VotedNum { get; set; }
}

public class VoiceCall
{
    public int CallType { get; set; }
    public string Description { get; set; } = "";
}

/// <summary>
/// No polymorphism is configured. A VoiceHistory serialized as VoiceHistory writes call_type,
/// description, talk_type and recv_id, but serialized through the VoiceCall type it writes only the
/// two base fields.
/// </summary>
public sealed class VoiceHistory : VoiceCall
{
    public int TalkType { get; set; }
    public int RecvId { get; set; }
}

public sealed class VoiceCredentials
{
    public string ServerUrl { get; set; } = "";
    public string AppKey { get; set; } = "";
    public string AuthToken { get; set; } = "";
    public string ChannelId { get; set; } = "";
    public string Role { get; set; } = "";
    public string Uid { get; set; } = "";
    public int ExpireIn { get; set; }
}

public sealed class VoiceBridge
{
    public string Type { get; set; } = "";
    public string Content { get; set; } = "";
    public string StartType { get; set; } = "";
    public VoiceCredentials? Credentials { get; set; }
    public string CallType { get; set; } = "";
}

public sealed class MessageQuote
{
    public string MsgId { get; set; } = "";
    public string MsgType { get; set; } = "";
    /// <summary>
    /// Body and Source start as new instances, so a quote deserialized without them still has
    /// non-null objects to read from.
    /// </summary>
    public TextBody Body { get; set; } = new();
    public MessageSource Source { get; set; } = new();
    public string Time { get; set; } = "";
}

public sealed class SendFileRequest
{
    public int TalkMode { get; set; } = 1;
    public int ToFromId { get; set; }
    /// <summary>
    /// When read from JSON, these interfaces are filled with List instances. When null, they are
    /// written as "files": null and "mentions": null.
    /// </summary>
    public IReadOnlyList<UploadedFile>? Files { get; set; }
    public IReadOnlyList<int>? Mentions { get; set; }
}

public sealed class MessageDeleteRequest
{
    /// <summary>
    /// These ids are strings here, unlike the int ids elsewhere. String-number handling only
    /// converts quoted text into numeric properties, so these stay as text.
    /// </summary>
    public string? TalkMode { get; set; }
    public string? ToFromId { get; set; }
    public List<string> MsgIds { get; set; } = [];
}

public sealed class UploadInitRequest
{
    public string TalkMode { get; set; } = "";
    public string ToFromId { get; set; } = "";
    public string Scene { get; set; } = "";
    public UploadFileInfo FileInfo { get; set; } = new();
}

public sealed class UploadInitResponse
{
    public bool FastComplete { get; set; }
    public UploadedFile? File { get; set; }
    public string UploadId { get; set; } = "";
}

public sealed class ContactRemarkRequest
{
    public int FriendId { get; set; }
    public string Remark { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string Description { get; set; } = "";
}

public sealed class OnlineStatusResponse
{
    /// <summary>
    /// The collection expression gives an empty dictionary. Its string keys are written as they
    /// are, since the snake-case policy renames properties only and leaves dictionary keys
    /// untouched.
    /// </summary>
    public Dictionary<string, string> Online { get; set; } = [];
}

public sealed class GroupDetailResponse
{
    public int Id { get; set; }
    public int CreatorId { get; set; }
    public string Name { get; set; } = "";
    public string Avatar { get; set; } = "";
    public string Profile { get; set; } = "";
    public int MuteAll { get; set; }
    public int CreatedAt { get; set; }
    /// <summary>
    /// Each member is kept as a raw JsonElement instead of a typed model. Callers therefore read
    /// its fields themselves, and JsonElement is registered in the context for this reason.
    /// </summary>
    public List<JsonElement>? Members { get; set; }
}

public sealed class GroupMemberListResponse
{
    /// <summary>
    /// Items starts as an empty list but is declared nullable, since an explicit "items": null in
    /// the response replaces it.
    /// </summary>
    public List<JsonElement>? Items { get; set; } = [];
}

public sealed class GroupCreateResponse
{
    public int Id { get; set; }
}

public sealed class MessageEdit
{
    [JsonPropertyName("talk_mode")] public int TalkMode { get; set; }
    [JsonPropertyName("to_from_id")] public int ToFromId { get; set; }
    [JsonPropertyName("msg_id")] public string MsgId { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>
    /// Time is a long, which keeps values that exceed the int range.
    /// </summary>
    public long Time { get; set; }
}

public sealed class UploadImageResponse
{
    public string Url { get; set; } = "";
}

public sealed class ChatImageRequest
{
    [JsonPropertyName("talk_mode")] public int TalkMode { get; set; } = 1;
    [JsonPropertyName("to_from_id")] public int ToFromId { get; set; }
    public string Url { get; set; } = "";
}

public sealed class ChatImageResponse
{
    public ChatImageInfo ImageInfo { get; set; } = new();
}

public sealed class ContactListResponse
{
    [JsonPropertyName("group_total")] public int GroupTotal { get; set; }
    public int Total { get; set; }
    [JsonPropertyName("sys_uid")] public int SysUid { get; set; }
    public List<ContactItem> Items { get; set; } = [];
    public List<ContactGroup> Groups { get; set; } = [];
}

public sealed class ContactSearchRequest
{
    public string Keyword { get; set; } = "";
}

public sealed class ContactSearchResponse
{
    public List<ContactSearchItem> Items { get; set; } = [];
}

public sealed class ContactApplyCreateRequest
{
    public int FriendId { get; set; }
    [JsonPropertyName("remark")] public string Remark { get; set; } = "";
}

public sealed class ContactApplyActionRequest
{
    public int ApplyId { get; set; }
}

public sealed class UnreadNumResponse
{
    public int Num { get; set; }
}

public sealed class GroupListResponse
{
    [JsonPropertyName("group_total")] public int GroupTotal { get; set; }
    public int Total { get; set; }
    public List<GroupListItem> Items { get; set; } = [];
}

public sealed class WsFrame
{
    public string? Event { get; set; }
    /// <summary>
    /// Data stays as an unparsed JsonElement. If a frame has no "data" key, it keeps the default
    /// JsonElement, whose ValueKind is Undefined, and reading values from it throws.
    /// </summary>
    public JsonElement Data { get; set; }
}

public sealed class WsOutFrame
{
    public string Event { get; set; } = "";
    /// <summary>
    /// Because Data is typed as object, the serializer looks up the runtime type of the assigned
    /// payload in the context. That is why each Ws*Payload class has its own JsonSerializable
    /// entry. A payload type missing from the list fails at serialization time.
    /// </summary>
    public object Data { get; set; } = new();
}

public sealed class WsConnectPayload
{
    public string Token { get; set; } = "";
    public int SId { get; set; }
}

public sealed class WsImMessagePayload
{
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
    /// <summary>
    /// MsgContent is also typed as object and is written according to its runtime type. The default
    /// "" is written as "msg_content": "".
    /// </summary>
    public object MsgContent { get; set; } = "";
    public TextBody? Extra { get; set; }
    public MessageQuote? Quote { get; set; }
    /// <summary>
    /// An outgoing message payload is marked "text" unless MsgType is set. Timestamp defaults to 0.
    /// </summary>
    public string MsgType { get; set; } = "text";
    public long Timestamp { get; set; }
}

public sealed class WsRevokePayload
{
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
    public string MsgId { get; set; } = "";
}

public sealed class WsKeyboardPayload
{
    public int TalkMode { get; set; }
    public int ToFromId { get; set; }
}

public sealed class WsContactStatusPayload
{
    public int UserId { get; set; }
}

public sealed class StoredSession
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public UserProfile User { get; set; } = new();
    /// <summary>
    /// SavedAt is written as an ISO 8601 string with its offset and read back the same way. User
    /// starts as a new UserProfile, so a freshly constructed session never has a null user.
    /// </summary>
    public DateTimeOffset SavedAt { get; set; }
}

public sealed class AppSettings
{
    /// <summary>
    /// The initializer runs before deserialization fills in values. A settings file without
    /// base_url therefore keeps ApiService.DefaultBaseUrl, and the same holds for the Theme and
    /// Language defaults.
    /// </summary>
    public string BaseUrl { get; set; } = ApiService.DefaultBaseUrl;
    public string SelectedConversationId { get; set; } = "";
    public string Theme { get; set; } = "Dark";
    public string Language { get; set; } = "zh-CN";
    public bool LightweightMode { get; set; }
}

// The options apply to every listed type. Properties become lowercase snake case (AccessToken ↔
// access_token). Reading matches names case-insensitively against those converted names, so
// "ACCESS_TOKEN" matches but "AccessToken" does not. Quoted numbers such as "12" are accepted for
// numeric properties. The generator emits metadata only for the listed types and the types they
// reach through their properties.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(EmptyRequest))]
[JsonSerializable(typeof(EmptyResponse))]
[JsonSerializable(typeof(ApiError))]
[JsonSerializable(typeof(AuthRequest))]
[JsonSerializable(typeof(AuthResponse))]
[JsonSerializable(typeof(RefreshTokenRequest))]
[JsonSerializable(typeof(FileDownloadLinkRequest))]
[JsonSerializable(typeof(FileDownloadLinkResponse))]
[JsonSerializable(typeof(UserSettingResponse))]
[JsonSerializable(typeof(SsoConfigResponse))]
[JsonSerializable(typeof(SsoTokenRequest))]
[JsonSerializable(typeof(SsoStatusResponse))]
[JsonSerializable(typeof(UserDetailUpdateRequest))]
[JsonSerializable(typeof(UserDetailResponse))]
[JsonSerializable(typeof(PasswordUpdateRequest))]
[JsonSerializable(typeof(TalkSessionItem))]
[JsonSerializable(typeof(TalkSessionListResponse))]
[JsonSerializable(typeof(TalkTarget))]
[JsonSerializable(typeof(TalkSessionActionRequest))]
[JsonSerializable(typeof(MessageRecordsRequest))]
[JsonSerializable(typeof(MessageSearchRequest))]
[JsonSerializable(typeof(MessageSyncRequest))]
[JsonSerializable(typeof(MessageFavoriteQuery))]
[JsonSerializable(typeof(MessageFavoritePage))]
[JsonSerializable(typeof(MessageSyncPage))]
[JsonSerializable(typeof(BlockContactRequest))]
[JsonSerializable(typeof(BlockedContactsResponse))]
[JsonSerializable(typeof(MessageRecordsResponse))]
[JsonSerializable(typeof(MessageExtra))]
[JsonSerializable(typeof(VoiceInput))]
[JsonSerializable(typeof(VoiceState))]
[JsonSerializable(typeof(VoiceCall))]
[JsonSerializable(typeof(VoiceHistory))]
[JsonSerializable(typeof(VoiceCredentials))]
[JsonSerializable(typeof(VoiceBridge))]
[JsonSerializable(typeof(SendTextRequest))]
[JsonSerializable(typeof(MessageQuote))]
[JsonSerializable(typeof(SendFileRequest))]
[JsonSerializable(typeof(MessageDeleteRequest))]
[JsonSerializable(typeof(UploadInitRequest))]
[JsonSerializable(typeof(UploadInitResponse))]
[JsonSerializable(typeof(UploadPartResponse))]
[JsonSerializable(typeof(UserIdRequest))]
[JsonSerializable(typeof(ContactDetailResponse))]
[JsonSerializable(typeof(ContactRemarkRequest))]
[JsonSerializable(typeof(OnlineStatusResponse))]
[JsonSerializable(typeof(GroupIdRequest))]
[JsonSerializable(typeof(GroupDetailResponse))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(GroupMemberListResponse))]
[JsonSerializable(typeof(GroupCreateRequest))]
[JsonSerializable(typeof(GroupCreateResponse))]
[JsonSerializable(typeof(SendImageRequest))]
[JsonSerializable(typeof(MessageRevokeRequest))]
[JsonSerializable(typeof(MessageEditRequest))]
[JsonSerializable(typeof(MessageEdit))]
[JsonSerializable(typeof(UploadImageResponse))]
[JsonSerializable(typeof(ChatImageRequest))]
[JsonSerializable(typeof(ChatImageResponse))]
[JsonSerializable(typeof(ContactListResponse))]
[JsonSerializable(typeof(ContactSearchRequest))]
[JsonSerializable(typeof(ContactSearchResponse))]
[JsonSerializable(typeof(ContactApplyCreateRequest))]
[JsonSerializable(typeof(ContactApplyListResponse))]
[JsonSerializable(typeof(ContactApplyActionRequest))]
[JsonSerializable(typeof(UnreadNumResponse))]
[JsonSerializable(typeof(GroupListResponse))]
[JsonSerializable(typeof(WsFrame))]
[JsonSerializable(typeof(WsOutFrame))]
[JsonSerializable(typeof(WsConnectPayload))]
[JsonSerializable(typeof(WsImMessagePayload))]
[JsonSerializable(typeof(WsRevokePayload))]
[JsonSerializable(typeof(WsKeyboardPayload))]
[JsonSerializable(typeof(WsContactStatusPayload))]
[JsonSerializable(typeof(StoredSession))]
[JsonSerializable(typeof(AppSettings))]
public sealed partial class ApiJson : JsonSerializerContext;
