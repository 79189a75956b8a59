/*
 * Declares the JSON shapes the desktop client exchanges with its server: request and response
 * records for sign-in, users, sessions, messages, uploads, contacts and groups, the payloads of
 * WebSocket frames, and a stored session. Most are positional records, so System.Text.Json builds
 * them through their constructors, and any key missing from the JSON leaves that parameter at its
 * default: null for nullable members, 0 for numbers, false for bools. ApiJson, at the end, is the
 * source-generated serializer context. It fixes snake_case key names, case-insensitive reading and
 * numbers read from quoted strings for every record registered on it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// Has no members, so it serializes as an empty JSON object, {}, which suits calls whose body
/// carries no data.
/// </summary>
public sealed record EmptyRequest;

public sealed record EmptyResponse;

public sealed record ApiError(string? Message = null);

/// <summary>
/// Keys are written as account, password and type. Nothing here limits the values of Type.
/// </summary>
public sealed record AuthRequest(string Account, string Password, string Type);

/// <summary>
/// ExpiresAt is kept as the raw string the server sends, so no date format is enforced when it is
/// read.
/// </summary>
public sealed record AuthResponse(string? Token, string? RefreshToken, string? ExpiresAt);

public sealed record RefreshTokenRequest(string RefreshToken);

/// <summary>
/// Optional arguments left out are still written, for example as "scene": null, because the context
/// sets no ignore-null condition.
/// </summary>
public sealed record FileDownloadLinkRequest(
    string FilePath,
    string? FileName = null,
    string? Scene = null,
    long? MessageId = null,
    string? AccessToken = null,
    string? DownloadMode = null,
    int? ExpiresMinutes = null);

public sealed record UserSettingResponse(
    long? Id,
    string? Nickname,
    long? OrganizationId,
    string? Avatar,
    string? Personality,
    string? Description,
    string? BackgroundImage,
    string? ChatBackgroundImage,
    int? Movement,
    int? Gender,
    int? MotoId,
    int? IsRobot,
    string? Extra);

/// <summary>
/// Every member is nullable, so a config missing a key still deserializes. Callers must treat
/// Enabled as null when the key is absent.
/// </summary>
public sealed record SsoConfigResponse(
    bool? Enabled,
    string? IdentityBaseUrl,
    string? WebBaseUrl,
    string? AuthorizeUrl,
    string? CallbackEndpoint,
    string? PollEndpoint,
    string? TokenInfoEndpoint,
    string? LogoutEndpoint);

public sealed record SsoTokenRequest(string? Token);

/// <summary>
/// Both parameters are non-nullable, yet a response without "handled" yields false and one without
/// "message" yields null.
/// </summary>
public sealed record SsoStatusResponse(bool Handled, string Message);

public sealed record UserDetailUpdateRequest(
    long UserId,
    string Nickname,
    string? Avatar,
    string? Signature,
    string? Personality,
    string? Description,
    string? BackgroundImage,
    string? ChatBackgroundImage,
    int? Movement,
    int? Gender,
    string? Mobile,
    string? Email,
    int? LicenseInfo,
    string? Extra);

/// <summary>
/// LastLoginTime is the only DateTime here. Its JSON must parse as a date, or reading the whole
/// record fails, while the other timestamps are kept as plain strings.
/// </summary>
public sealed record UserDetailResponse(
    long? Id,
    string? MotoId,
    long? UserId,
    long? OrganizationId,
    string? AgentSeq,
    string? Account,
    string? Nickname,
    string? Avatar,
    string? Signature,
    string? Personality,
    string? Description,
    string? BackgroundImage,
    string? ChatBackgroundImage,
    int? Movement,
    int? Gender,
    string? Mobile,
    string? Email,
    int? LicenseInfo,
    int? IsAdmin,
    int? IsRobot,
    string? Secret,
    string? SecretQuestion,
    string? SecretAnswer,
    int? Disable,
    string? Salt,
    string? Level,
    int? Experience,
    int? Close,
    string? Source,
    DateTime? LastLoginTime,
    string? LastLoginIp,
    string? LastOfflineTime,
    string? CreatedAt,
    string? UpdatedAt,
    string? Extra);

public sealed record PasswordUpdateRequest(string Password);

/// <summary>
/// Snake_case turns ToFrom into to_from, but Unreadnum becomes just unreadnum, because the naming
/// policy splits words only at capitals.
/// </summary>
public sealed record TalkSessionItem(
    long? Id,
    string? CreatedAt,
    string? UpdatedAt,
    long? LastMessageId,
    int? TalkMode,
    TalkTarget? ToFrom,
    int? IsTop,
    int? IsDisturb,
    int? IsRobot,
    string? Avatar,
    string? Name,
    string? RemarkAvatar,
    string? RemarkNickname,
    string? Content,
    string? RecordCreateTime,
    int? Unreadnum);

public sealed record TalkSessionListResponse(
    IReadOnlyList<TalkSessionItem>? Rows,
    string? NextId,
    int? Limit);

/// <summary>
/// ToFromIds defaults to null, so a target built with two arguments writes "to_from_ids": null.
/// </summary>
public sealed record TalkTarget(long? GroupId, long? FromId, IReadOnlyList<long>? ToFromIds = null);

/// <summary>
/// The flags are nullable so that a request can carry only the action it means. The others are
/// still written as null.
/// </summary>
public sealed record TalkSessionActionRequest(
    int TalkMode,
    long ToFromId,
    bool? IsDelete = null,
    bool? IsTop = null,
    bool? IsDisturb = null,
    bool? IsOnline = null);

public sealed record MessageRecordsRequest(
    int TalkMode,
    long ToFromId,
    string? StartTime = null,
    string? NextId = null,
    int? Limit = null);

/// <summary>
/// Period, GroupId and TalkMode are not nullable and default to 0, so a search that doesn't set
/// them always sends 0 for each.
/// </summary>
public sealed record MessageSearchRequest(
    string? NextId = null,
    int? Limit = null,
    string? StartTime = null,
    string? EndTime = null,
    long? FromId = null,
    long? ToFromId = null,
    string? Source = null,
    string? Search = null,
    IReadOnlyList<int>? Types = null,
    int Period = 0,
    long GroupId = 0,
    int TalkMode = 0);

/// <summary>
/// Start and end ids give the message range to fetch. NextId and Limit page through it when it
/// spans more rows than one reply holds.
/// </summary>
public sealed record MessageSyncRequest(
    long StartMessageId,
    long EndMessageId,
    string? NextId = null,
    int? Limit = null);

public sealed record MessageFavoriteQuery(string? NextId = null, int? Limit = null);

public sealed record MessageFavoritePage(IReadOnlyList<MessageRecord>? Rows, string? NextId, int? Limit);

public sealed record MessageSyncPage(IReadOnlyList<MessageRecord>? Rows, long? StartMessageId, long? EndMessageId, int? Limit);

public sealed record BlockContactRequest(long UserId);

public sealed record BlockedContactsResponse(IReadOnlyList<BlockedContact>? Rows);

public sealed record BlockedContact(
    long? Id,
    long? FromId,
    long? ToFromId,
    string? CreatedAt,
    string? FromIdAccount,
    string? FromIdNickname,
    string? FromIdAvatar,
    string? ToFromIdAccount,
    string? ToFromIdNickname,
    string? ToFromIdAvatar);

public sealed record MessageRecordsResponse(
    IReadOnlyList<MessageRecord>? Rows,
    string? NextId,
    int? Limit);

/// <summary>
/// The @ only escapes the C# keyword. The property is named Checked and its JSON key is checked.
/// </summary>
public sealed record MessageExtra(
    IReadOnlyList<long>? AtUsers,
    bool? @Checked,
    string? CodeBlockStyle,
    string? CodeBlockLanguage,
    string? CodeBlockValue,
    VoiceInput? Voice,
    int? Duration,
    string? LocationName,
    string? LocationAddress,
    string? LocationLongitude,
    string? LocationLatitude,
    int? Download,
    string? VoteMode,
    IReadOnlyList<object>? Questions,
    int? GroupDissolved,
    string? EditAuthorId)
{
    public IReadOnlyList<string>? EffectiveVoteAnswers => [];
}

/// <summary>
/// Options maps to object?, so each value read from JSON arrives boxed as a JsonElement and must be
/// inspected before use.
/// </summary>
public sealed record VoiceInput(
    string? Avatar,
    int? IsAnonymous,
    int? IsDisable,
    VoiceState? State,
    VoiceCall? CallData,
    VoiceHistory? History,
    VoiceCredentials? Credentials,
    VoiceBridge? Bridge,
    IReadOnlyDictionary<string, object?>? Options);

/// <summary>
/// IsVoiceMessageStateText has a getter and no setter, so it is written out when a VoiceState is
/// serialized but ignored when one is read.
/// </summary>
public sealed record VoiceState(string? Code, string? Text) {
    /// <summary>
    /// True when Text equals the fixed literal below or Code equals voice-call, either compared
    /// without regard to case. Either one alone is enough.
    /// </summary>
    public bool IsVoiceMessageStateText =>
        string.Equals(Text, "语音通话", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Code, "voice-call", StringComparison.OrdinalIgnoreCase);
}

public sealed record VoiceCall(bool? Join, int? Duration, string? Session, string? Durations);

public sealed record VoiceHistory(int? LastDuration, string? Content, string? Username, int? IsAnonymous);

public sealed record VoiceCredentials(string? Id, string? Secret);

public sealed record VoiceBridge(string? To, string? Destination, string? Username);

/// <summary>
/// ClientMessageId goes as client_message_id, next to the content and an optional quote of an
/// earlier message.
/// </summary>
public sealed record SendTextRequest(
    int TalkMode,
    long ToFromId,
    long ClientMessageId,
    string Content,
    MessageQuote? Quote = null);

public sealed record MessageQuote(
    long Id,
    int Type,
    string? Content);

/// <summary>
/// Size is an int, so it holds file sizes up to int.MaxValue bytes.
/// </summary>
public sealed record SendFileRequest(
    int TalkMode,
    long ToFromId,
    long ClientMessageId,
    string File,
    string? Name = null,
    int? Size = null,
    IReadOnlyList<string>? MediaInfo = null);

/// <summary>
/// One defaults to false and is always written, even when the caller leaves it out.
/// </summary>
public sealed record MessageDeleteRequest(
    IReadOnlyList<long> MessageIds,
    bool One = false);

public sealed record UploadInitRequest(string FileName);

/// <summary>
/// None of these members are nullable, but a reply that omits key or url still leaves them null,
/// because the constructor default for a string is null.
/// </summary>
public sealed record UploadInitResponse(
    string Key,
    string UploadId,
    string FilePath,
    int PartSize,
    int PartCount,
    bool QuickUpload,
    string Url);

/// <summary>
/// The naming policy turns ETag into e_tag. Since case-insensitive matching does not ignore
/// underscores, a JSON key spelled etag would not bind and ETag would stay null.
/// </summary>
public sealed record UploadPartResponse(int PartNumber, string? ETag);

public sealed record UserIdRequest(long UserId);

public sealed record ContactDetailResponse(
    long UserId,
    long ToUserId,
    string? Nickname,
    string? ToNickname,
    string? Gender,
    string? OrganizationName,
    string? Birthday,
    string? Phone,
    string? Signature,
    string? Remark,
    string? Avatar,
    string? ChatBackgroundImage,
    int? Blackself,
    int? Blackfriend);

public sealed record ContactRemarkRequest(long UserId, string RemarkNickname);

public sealed record OnlineStatusResponse(bool Online, long UserId);

public sealed record GroupIdRequest(long Id);

/// <summary>
/// Name is a non-nullable string that becomes null if the reply lacks "name", so callers reading it
/// directly may see null.
/// </summary>
public sealed record GroupDetailResponse(
    long Id,
    long CreatorId,
    long UserId,
    string Name,
    string? Avatar,
    string? GroupNotice,
    int? QrCode,
    int? Verify,
    string? RemarkNickname,
    int? ProhibitWords,
    string? CreatedAt,
    string? UpdatedAt);

/// <summary>
/// The name CreatoryAmount is kept as it stands, so its key is creatory_amount.
/// </summary>
public sealed record GroupMemberListResponse(
    IReadOnlyList<GroupMember>? Rows,
    int? Role,
    long? YourAmount,
    int? CreatoryAmount);

public sealed record GroupCreateRequest(
    string Name,
    IReadOnlyList<long> GroupUsers);

public sealed record GroupCreateResponse(long Id, long? Code);

/// <summary>
/// Same fields as SendFileRequest plus an optional Url, which is written as "url": null when
/// omitted.
/// </summary>
public sealed record SendImageRequest(
    int TalkMode,
    long ToFromId,
    long ClientMessageId,
    string File,
    string? Name = null,
    int? Size = null,
    IReadOnlyList<string>? MediaInfo = null,
    string? Url = null);

public sealed record MessageRevokeRequest(
    long MessageId,
    string? Message,
    long ContactId);

public sealed record MessageEditRequest(
    long MessageId,
    int Type,
    string Content);

public sealed record MessageEdit(
    int? Id,
    long? Uid,
    long? MessageId,
    string? Content,
    string? Reason,
    long? Time);

public sealed record ChatImageRequest(
    string? FilePath,
    string? FileName,
    string? Path,
    string? Url);

public sealed record ChatImageResponse(
    string? Url,
    string? DownloadUrl);

public sealed record ContactListResponse(IReadOnlyList<Contact>? Rows);

/// <summary>
/// IsRobot defaults to true, so a search sends "is_robot": true unless the caller passes false.
/// </summary>
public sealed record ContactSearchRequest(string Nickname, bool IsRobot = true);

public sealed record ContactSearchResponse(
    int Total,
    int PageSize,
    int Current,
    int TotalPage,
    IReadOnlyList<ContactSearch>? Rows);

public sealed record ContactApplyCreateRequest(
    long UserId,
    string Remark,
    string? Source = null,
    string? TalkGroupId = null);

public sealed record ContactApplyListResponse(
    IReadOnlyList<ContactApply>? ApplyList,
    string? NextId);

public sealed record ContactApplyActionRequest(long Id, long FriendUserId);

public sealed record UnreadNumResponse(int Num);

public sealed record GroupListResponse(IReadOnlyList<Group>? Rows, int? N);

// ----- WebSocket 信令 -----

public sealed record WsFrame(string? Event, JsonElement Data);

/// <summary>
/// Data is typed object, so the serializer writes it using its runtime type, which needs metadata
/// in ApiJson. That is why the payload records are registered below.
/// </summary>
public sealed record WsOutFrame {
    public string? Event { get; set; }
    public object? Data { get; set; }
}

public sealed record WsConnectPayload(string? Token);

/// <summary>
/// These are settable properties instead of constructor parameters, so the serializer creates the
/// object first and then assigns each key it finds.
/// </summary>
public sealed record WsImMessagePayload {
    public int TalkMode { get; set; }
    public int FromId { get; set; }
    public int ToFromId { get; set; }
    /// <summary>
    /// The null! only silences the nullable warning. If a frame has no body key, Body is still null
    /// after reading.
    /// </summary>
    public MessageRecord Body { get; set; } = null!;
}

/// <summary>
/// MessageId is a long while the user ids are ints, so a user id beyond int.MaxValue cannot be read
/// into this payload.
/// </summary>
public sealed record WsRevokePayload(int TalkMode, long MessageId, int FromId, int ToFromId);

/// <summary>
/// Only the sender and receiver ids are carried, with keys from_id and to_from_id.
/// </summary>
public sealed record WsKeyboardPayload {
    public int FromId { get; set; }
    public int ToFromId { get; set; }
}

/// <summary>
/// UserStatus is kept as a raw string. UserId defaults to 0 when the key is absent.
/// </summary>
public sealed record WsContactStatusPayload(string? UserStatus, long UserId);

// ----- Session 持久化 -----

public sealed record StoredSession(
    string? ApiBaseUrl,
    string? FileApiBaseUrl,
    string? WebSocketUrl,
    string? Account,
    string? Token,
    string? RefreshToken,
    string? ExpiresAt);

// Each type meant to be read or written through ApiJson as a root value, or as the runtime type of
// an object-typed member, must be listed here, or the context has no metadata for it.
// SnakeCaseLower turns a name like ToFromId into to_from_id. Case-insensitive reading also accepts
// To_From_Id. AllowReadingFromString lets a quoted "42" fill an int or long member, while numbers
// are still written unquoted.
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
[JsonSerializable(typeof(WsKeyboardOut))]
[JsonSerializable(typeof(WsContactStatusPayload))]
[JsonSerializable(typeof(StoredSession))]
[JsonSerializable(typeof(AppSettings))]
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
public sealed partial class ApiJson : JsonSerializerContext;
