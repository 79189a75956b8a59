/*
 * Declares the JSON data shapes the desktop client exchanges: request and response bodies for
 * sign-in, profile, messaging, contacts, groups, uploads and voice calls, the frames and payloads
 * carried over a WebSocket, and the session and settings records kept locally. Positional records
 * get their members from constructor parameters, which System.Text.Json matches to JSON properties
 * when deserializing. The few records with plain properties use a parameterless constructor and
 * setters instead. Each record compares by value, but list and JsonElement members compare by
 * reference, so two pages with equal contents in separate lists are not equal.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// Has no members, so it serializes to an empty JSON object {}.
/// </summary>
public sealed record EmptyRequest;

public sealed record EmptyResponse;

public sealed record ApiError(string Code, string Message, string TraceId);

public sealed record AuthRequest
{
    /// <summary>
    /// When Nickname is null the property is left out of the serialized body rather than written as
    /// null, so a request built without a nickname sends only mobile, password and platform.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Nickname { get; set; }

    public string Mobile { get; set; } = "";

    public string Password { get; set; } = "";

    public string Platform { get; set; } = "";
}

public sealed record AuthResponse
{
    public string AccessToken { get; set; } = "";

    public string RefreshToken { get; set; } = "";

    /// <summary>
    /// The null! only silences the nullable warning. A newly constructed instance holds null here
    /// until deserialization or the caller assigns a value, so reading UserInfo from a hand-built
    /// response can throw.
    /// </summary>
    public AuthUserInfo UserInfo { get; set; } = null!;
}

public sealed record RefreshTokenRequest(string RefreshToken);

/// <summary>
/// BucketName defaults to null, so callers may pass only the file name. Unless the serializer
/// options skip nulls, the body still carries the bucket property as null.
/// </summary>
public sealed record FileDownloadLinkRequest(string FileName, string? BucketName = null);

public sealed record FileDownloadLinkResponse(string Url);

public sealed record UserSettingResponse(
    bool IsAutoRemark,
    string Notification,
    bool NotificationPreviewDetail,
    string? MobileVisible,
    string? EmailVisible);

public sealed record SsoConfigResponse(bool BeltaRenEnabled, string BeltaRenAuthUrl);

public sealed record SsoTokenRequest(string Token, string Platform);

public sealed record SsoStatusResponse(string? Status);

public sealed record UserDetailUpdateRequest(string Nickname, string Avatar, string Email, string? Gender);

public sealed record UserDetailResponse(
    string Uid,
    string Nickname,
    string Avatar,
    string? Gender,
    string? Email,
    string? Mobile,
    bool IsFriend,
    bool IsBlack);

public sealed record PasswordUpdateRequest(string OldPassword, string NewPassword);

/// <summary>
/// MsgId defaults to 0 when the caller omits it, and a JSON object lacking the field also yields 0
/// through the constructor default.
/// </summary>
public sealed record TalkSessionItem(uint TalkSessionId, string Name, string Avatar, uint MsgId = 0);

public sealed record TalkSessionListResponse(uint TalkSessionId, int LastUpdateTime);

public sealed record TalkTarget(string Uid, int TalkType);

public sealed record TalkSessionActionRequest(string Uid, int TalkType);

public sealed record MessageRecordsRequest(string Uid, int TalkType, int LastUpdateTime);

public sealed record MessageSearchRequest(string Uid, int TalkType, string Keywords, int LastUpdateTime);

public sealed record MessageSyncRequest(int LastMessageId, int Limit);

public sealed record MessageFavoriteQuery(int Page, int PageSize);

public sealed record MessageFavoritePage(
    int Total,
    int PerPage,
    int CurrentPage,
    int LastPage,
    IReadOnlyList<MessageFavoriteItem> Data);

public sealed record MessageSyncPage(
    int LastMessageId,
    IReadOnlyList<MessageSyncItem> Messages,
    bool HasMore,
    int CurrentPage,
    IReadOnlyList<uint> AffectedConversations);

public sealed record BlockContactRequest(string UserId);

public sealed record BlockedContactsResponse(IReadOnlyList<BlockedContactItem> Rows);

public sealed record MessageRecordsResponse(IReadOnlyList<MessageRecordItem> Rows);

public sealed record MessageExtra(string? Content, MessageQuote? Quote);

public sealed record VoiceInput(int Seconds);

public sealed record VoiceState(int Finished, int Duration, long Timestamp);

public sealed record VoiceCall(string Action, int Type, int Duration, long Timestamp);

public sealed record VoiceHistory(
    string PeerUid,
    string PeerNickname,
    string PeerAvatar,
    bool IsVideo,
    int Duration,
    long Timestamp);

public sealed record VoiceCredentials(string Token, string Sdk, string Url);

public sealed record VoiceBridge(string Url);

public sealed record SendTextRequest(string ReceiverUid, int TalkType, string Content, MessageQuote? Quote);

public sealed record MessageQuote(int MessageId, string Nickname, string Content);

public sealed record SendFileRequest(string ReceiverUid, int TalkType, string Url, string FileName, long FileSize);

public sealed record MessageDeleteRequest(int TalkType, int MessageId);

public sealed record UploadInitRequest(string Uid, string Md5, long Size, string FileName);

public sealed record UploadPartResponse(string Etag);

public sealed record UserIdRequest(string UserId);

public sealed record ContactDetailResponse(
    string UserId,
    string Nickname,
    string Gender,
    string Avatar,
    string Mobile,
    string Email,
    string FriendRemark,
    string Description,
    bool IsFriend,
    bool IsBlack);

public sealed record ContactRemarkRequest(string UserId, string Remark);

public sealed record OnlineStatusResponse(IReadOnlyList<OnlineContactStatusDto> Rows);

public sealed record GroupIdRequest(IReadOnlyList<string> UserIds, int GroupId);

public sealed record GroupDetailResponse(
    int GroupId,
    string OwnerId,
    string GroupName,
    string GroupAvatar,
    int ProfileIndex,
    int MembersNum,
    string Notice);

/// <summary>
/// AdminIds is kept as a raw JsonElement, so this type does not fix its shape. Readers must check
/// ValueKind before treating it as an array or any other kind of value.
/// </summary>
public sealed record GroupMemberListResponse(
    string OwnerId,
    JsonElement AdminIds,
    IReadOnlyList<GroupMemberUserInfo> Members);

public sealed record GroupCreateRequest(string GroupName, IReadOnlyList<string> UserIds);

public sealed record GroupCreateResponse(int GroupId);

public sealed record SendImageRequest(string ReceiverUid, int TalkType, string Url);

public sealed record MessageRevokeRequest(int TalkType, int MessageId);

public sealed record MessageEditRequest(string ReceiverUid, int TalkType, int MessageId, string Content);

public sealed record MessageEdit(int TalkType, int MessageId, string Content, long EditedAt);

public sealed record UploadImageResponse(string Url);

public sealed record ChatImageRequest(string Uid, int TalkType, string ContentId);

public sealed record ChatImageResponse(string Message);

public sealed record ContactListResponse(IReadOnlyList<ContactLetterGroup> Items);

public sealed record ContactSearchRequest(string Mobile);

public sealed record ContactSearchResponse(string Uid, string Nickname, string Avatar);

public sealed record ContactApplyCreateRequest(
    string? FriendId,
    string? GroupId,
    string? Remark,
    string? Nickname,
    int ApplyType,
    int ApplySource,
    int GroupSource);

public sealed record ContactApplyListResponse(
    int Id,
    string Remark,
    int ApplyType,
    int ApplySource,
    string ApplyInfo,
    string FriendNickname,
    string FriendAvatar,
    string FriendEmail,
    string FriendMobile,
    string GroupName,
    string GroupAvatar,
    string OperatorNickname,
    string SenderUid,
    int Type,
    int IsRead,
    int Status,
    int CreatedAt);

public sealed record ContactApplyActionRequest(int ApplyId);

public sealed record UnreadNumResponse(int UnreadNum);

public sealed record GroupListResponse(IReadOnlyList<GroupSessionItem> Rows);

/// <summary>
/// JsonPropertyName pins the names to lowercase "event" and "data", overriding any naming policy.
/// Data is typed as string, so this record only reads frames whose data is a JSON string or null.
/// That text has to be deserialized a second time into one of the Ws payload records below.
/// </summary>
public sealed record WsFrame
{
    [JsonPropertyName("event")]
    public string Event { get; init; } = "";

    [JsonPropertyName("data")]
    public string? Data { get; init; }
}

/// <summary>
/// Data is a JsonElement, so an already-built JSON value of any kind is embedded as-is in the
/// outgoing frame. If it is never set, it stays default(JsonElement), whose ValueKind is Undefined.
/// </summary>
public sealed record WsOutFrame
{
    [JsonPropertyName("event")]
    public string Event { get; init; } = "";

    [JsonPropertyName("data")]
    public JsonElement Data { get; init; }
}

/// <summary>
/// The payload records below describe the contents carried inside a frame's data, not the frame
/// itself.
/// </summary>
public sealed record WsConnectPayload(string Type, string SenderId, string ChannelId);

public sealed record WsImMessagePayload(string Event, JsonElement Data);

public sealed record WsRevokePayload(string Type, JsonElement Data);

public sealed record WsKeyboardPayload(string Type, string Uid);

public sealed record WsContactStatusPayload(string UserId, int Type);

/// <summary>
/// Nests the whole AuthResponse, so persisting this record stores both tokens and the user info
/// together with the base URL and device id.
/// </summary>
public sealed record StoredSession(
    string BaseUrl,
    string DeviceId,
    string Nickname,
    AuthResponse Auth,
    string? BeltaRenUrl);

/// <summary>
/// The initializers supply the defaults: notifications on, previews off, ThemeMode 1, accent
/// "green", microphone gain 80 and a storage budget of 1024 MB. A deserialized instance keeps each
/// default for any property missing from the JSON. An explicit null for Accent replaces "green"
/// with null.
/// </summary>
public sealed record AppSettings
{
    public bool NotificationsEnabled { get; set; } = true;

    public bool NotificationPreview { get; set; }

    public int ThemeMode { get; set; } = 1;

    public string? Accent { get; set; } = "green";

    public string LastUsername { get; set; } = "";

    public int MicrophoneGain { get; set; } = 80;

    public int StorageBudgetMb { get; set; } = 1024;
}
