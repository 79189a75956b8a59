/*
 * Declares the request, response and stored-state records the desktop client exchanges as JSON,
 * plus one source-generated serializer context, ApiJson, that holds the metadata for them. Callers
 * pass ApiJson type info to System.Text.Json, so every record listed in the context shares its
 * snake_case_lower naming, case-insensitive reading and tolerance for numbers sent as quoted
 * strings. Positional records give value equality and bind JSON through their constructors. When a
 * field is missing from the JSON, a parameter that has a default gets that default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// Has no properties, so it serializes as an empty object {} and reads back from any object.
/// </summary>
public sealed record EmptyRequest;
public sealed record EmptyResponse;
/// <summary>
/// When the body has no message key, Message defaults to null; ErrorCode is nullable as well, so an
/// empty object still binds.
/// </summary>
public sealed record ApiError(string? ErrorCode, string? Message = null);
/// <summary>
/// Shares the context with the API records, so a saved session uses the same snake_case keys as the
/// wire types, such as server_base_url and refresh_expires_at. It also nests the full
/// UserSettingResponse.
/// </summary>
public sealed record StoredSession(
    string ServerBaseUrl,
    string ServerFingerprint,
    UserSettingResponse User,
    string AccessToken,
    string RefreshToken,
    DateTime ExpiresAt,
    DateTime RefreshExpiresAt);
public sealed record AuthRequest(string Account, string Password);
/// <summary>
/// Carries both expiry times as DateTime, written in ISO 8601 form. ChosenUmo defaults to null when
/// the server leaves it out.
/// </summary>
public sealed record AuthResponse(string AccessToken, DateTime ExpiresAt, string RefreshToken, DateTime RefreshExpiresAt, UserSettingResponse User, string? ChosenUmo = null);
public sealed record RefreshTokenRequest(string RefreshToken);
public sealed record FileDownloadLinkRequest(string FilePath);
public sealed record FileDownloadLinkResponse(string DownloadUrl);
/// <summary>
/// ServiceTier is null and Admin and Moderator are false whenever those keys are absent. Older or
/// partial payloads still bind.
/// </summary>
public sealed record UserSettingResponse(long UserId, string Username, string Email, string? Nickname, string Sex, string? Address, DateTime? Birthday, string? Introduce, string? Phone, string? HeadImage, string? HeadImageThumb, string? Feeling, string? Background, int? ServiceTier = null, bool Admin = false, bool Moderator = false);
/// <summary>
/// With both defaults in place, an ExpiresIn of 600 at an IntervalSeconds of 3 gives 200 intervals
/// in the window.
/// </summary>
public sealed record SsoConfigResponse(bool BeltaRenEnabled, string? AuthorizeUrl = null, string? PollUrl = null, int IntervalSeconds = 3, int ExpiresIn = 600);
public sealed record SsoTokenRequest(string Token);
/// <summary>
/// Auth, ErrorCode and Message are all optional, so the same shape covers a still-pending status
/// and a finished one.
/// </summary>
public sealed record SsoStatusResponse(string Status, AuthResponse? Auth = null, string? ErrorCode = null, string? Message = null);
public sealed record UserDetailUpdateRequest(int Sex, DateTime? Birthday, string? Address, string? Introduce, string? Phone, string? Email, string Nickname);
public sealed record UserDetailResponse(
    long UserId,
    string Username,
    string Email,
    string? Phone,
    string? Nickname,
    string? HeadImage,
    string? HeadImageThumb,
    string Sex,
    string? Address,
    DateTime? Birthday,
    string? Introduce,
    string? Feeling);
public sealed record PasswordUpdateRequest(string OldPassword, string NewPassword);
/// <summary>
/// ToFromId is a string here and IsTop is an int, while TalkTarget and the action requests carry
/// the id as a long. Because of AllowReadingFromString, those long fields also accept a quoted id
/// such as "42".
/// </summary>
public sealed record TalkSessionItem(long Id, long UserId, int TalkType, string ToFromId, int IsTop, DateTime CreatedAt, DateTime? UpdatedAt, long? MsgId, long UnreadNum);
public sealed record TalkSessionListResponse(IEnumerable<TalkSessionItem> Items);
public sealed record TalkTarget(int TalkType, long ToFromId);
public sealed record TalkSessionActionRequest(int TalkType, long ToFromId, bool IsDelete, bool IsTop, bool IsDisturb);
/// <summary>
/// Limit is 100 and Topping is false unless the caller sets them. Timing and Pagination are
/// nullable strings and are written as JSON null when unset.
/// </summary>
public sealed record MessageRecordsRequest(int TalkType, long ToFromId, string? Timing, string? Pagination, int Limit = 100, bool Topping = false);
/// <summary>
/// DateOnly values are written as ISO dates with no time part. Page starts at 1 with 30 results per
/// page by default.
/// </summary>
public sealed record MessageSearchRequest(int TalkType, long ToFromId, string? Keyword, DateOnly? StartDate, DateOnly? EndDate, int Page = 1, int PageSize = 30);
public sealed record MessageSyncRequest(long SequenceId, int PageSize);
public sealed record MessageFavoriteQuery(int Page = 1, int PageSize = 30);
public sealed record MessageFavoritePage(IReadOnlyList<ChatMessage> Items, int Total, int Page, int Size);
/// <summary>
/// SequenceId and Complete come back with each page of synced messages.
/// </summary>
public sealed record MessageSyncPage(IReadOnlyList<ChatMessage> Items, long SequenceId, bool Complete);
public sealed record BlockContactRequest(long FriendId);
public sealed record BlockedContactsResponse(IReadOnlyList<ContactDetailResponse> Items);
/// <summary>
/// MinId and MaxId arrive as strings, unlike the numeric ids used elsewhere, and RemainResource is
/// optional.
/// </summary>
public sealed record MessageRecordsResponse(IReadOnlyList<ChatMessage> Items, string? MinId, string? MaxId, long? RemainResource);
/// <summary>
/// JsonPropertyName overrides the context's snake_case policy, so these three Extra records use
/// camelCase keys such as headImage and userName.
/// </summary>
public sealed record ExtraMember(
    [property: JsonPropertyName("headImage")] string? HeadImage = null,
    [property: JsonPropertyName("userName")] string? UserName = null);
public sealed record ExtraForwardRecord(
    [property: JsonPropertyName("avatar")] string? Avatar = null,
    [property: JsonPropertyName("otherName")] string? OtherName = null,
    [property: JsonPropertyName("text")] string? Text = null,
    [property: JsonPropertyName("mixId")] string? MixId = null);
/// <summary>
/// Size is a long and Width and Height are ints. Under the context's number handling, all three can
/// still be read from quoted numbers.
/// </summary>
public sealed record ExtraMixedItem(
    [property: JsonPropertyName("content")] string? Content = null,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("size")] long? Size = null,
    [property: JsonPropertyName("url")] string? Url = null,
    [property: JsonPropertyName("width")] int? Width = null,
    [property: JsonPropertyName("height")] int? Height = null);
/// <summary>
/// Expires defaults to 1800 when not given.
/// </summary>
public sealed record VoiceInput(string Server, string Domain, string Extension, string Password, int Expires = 1800);
public sealed record VoiceState(string State, string? Reason = null);
public sealed record VoiceCall(string CallId, string CallerSip, string CallerName, string CalleeSip, string CalleeName);
public sealed record VoiceHistory(string Status, double? DurationMs, string? StartedAt, string? EndedAt, string? Reason);
/// <summary>
/// Every field is non-nullable apart from the two ints. A response missing a string key binds that
/// field as null rather than throwing.
/// </summary>
public sealed record VoiceCredentials(string VoiceServer, string WebsocketUrl, string Realm, string Domain, string User, string Extension, string Password, string Route, string Aor, int ExpiresIn, string CredentialVersion);
/// <summary>
/// One flat record serves every bridge message; only Type is required and the other fields are
/// optional. The context sets no ignore condition, so unset fields are written out as explicit
/// nulls.
/// </summary>
public sealed record VoiceBridge(string Type, string? Event = null, string? Route = null, string? Request = null, string? State = null, string? Reason = null, string? CallId = null, string? Status = null, double? DurationMs = null, string? StartedAt = null, string? EndedAt = null);
public sealed record SendTextRequest(long ToFromId, int TalkType, string Content, MessageQuote? Quote = null);
public sealed record MessageQuote(string MsgId, string? QuoteText = null);
public sealed record SendFileRequest(long ToFromId, int TalkType, string FilePath, string FileName, long FileSize, QuoteMeta? QuoteMeta = null);
public sealed record MessageDeleteRequest(long ToFromId, long MsgId, bool IsSender);
public sealed record UploadInitRequest(string DirType, string FileType, string Hash, string FileName);
public sealed record UploadInitResponse(string? FilePath = null, string? UploadId = null);
public sealed record UploadPartResponse(string FilePath, int Part);
public sealed record UserIdRequest(long UserId);
public sealed record ContactDetailResponse(long UserId, string Username, string? Nickname, string? Remark, string? Mobile, string? HeadImage, string? HeadImageThumb, string? Sex, string? Introduce, string? Feeling, string? Background, DateTime? Birthday, int? Relation, int AliasNameUpdateTimes, DateTime? ModifyTime, DateTime? CreatedAt, string? UpdateRemarkAt);
public sealed record ContactRemarkRequest(long FriendId, string Remark);
public sealed record OnlineStatusResponse(long UserId, bool IsOnline, DateTime? LastOfflineTime, DateTime? LastOnlineTime);
public sealed record GroupIdRequest(long GroupId);
/// <summary>
/// IsAdmin is an int while IsDisturb and IsMute are longs. A missing non-nullable field binds to
/// its default, such as 0 or DateTime.MinValue.
/// </summary>
public sealed record GroupDetailResponse(long GroupId, long InviterUid, long CreatorId, long LeaderId, string Leader, string GroupName, string Introduce, DateTime StartTime, string Remark, int IsAdmin, long IsDisturb, long IsMute, DateTime CreatedAt, DateTime UpdatedAt);
/// <summary>
/// Members stay as raw JsonElement values, which is why JsonElement is also registered in the
/// context. Callers read each member's fields themselves.
/// </summary>
public sealed record GroupMemberListResponse(IReadOnlyList<JsonElement> Items, long Count);
public sealed record GroupCreateRequest(long IdsId, IReadOnlyList<long> FriendIds, string Name);
public sealed record GroupCreateResponse(long Id);
public sealed record SendImageRequest(long ToFromId, int TalkType, string FilePath, string FileName, long FileSize, QuoteMeta? QuoteMeta = null);
public sealed record MessageRevokeRequest(long MsgId);
/// <summary>
/// Although named ContentJson, the edit is written as a nested object under the content_json key,
/// not as a string.
/// </summary>
public sealed record MessageEditRequest(long MsgId, MessageEdit ContentJson);
public sealed record MessageEdit(int Type, MessageExtra Extra);
public sealed record UploadImageResponse(string FilePath, string UploadQuery);
public sealed record ChatImageRequest(long ToFromId, int TalkType, string FilePath, string FileName, long FileSize, QuoteMeta? QuoteMeta = null);
public sealed record ChatImageResponse(long MsgId, long ToFromId, int TalkType);
public sealed record ContactListResponse(IReadOnlyList<ContactDetailResponse> Items);
/// <summary>
/// Its paging keys are page and size, where the message queries use page_size. Defaults are page 1
/// with 20 results.
/// </summary>
public sealed record ContactSearchRequest(string Keyword, int Page = 1, int Size = 20);
public sealed record ContactSearchResponse(IReadOnlyList<ContactDetailResponse> Items, int Count);
public sealed record ContactApplyCreateRequest(long FriendId, string? Remark);
public sealed record ContactApplyListResponse(IReadOnlyList<ContactDetailResponse> Items);
public sealed record ContactApplyActionRequest(long FriendId);
public sealed record UnreadNumResponse(long UnreadNum);
public sealed record GroupListResponse(IReadOnlyList<GroupDetailResponse> Items);

// SnakeCaseLower turns ToFromId into to_from_id when writing. Case-insensitive matching also
// accepts other casings when reading, and AllowReadingFromString lets numeric properties read
// quoted numbers. The generator fills in this partial class, producing a Default instance with one
// type-info property for each JsonSerializable entry. Serializing a type through ApiJson needs
// that type listed here.
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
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
