/*
 * Declares the JSON shapes the desktop client sends and receives: request bodies, response bodies,
 * socket frames with their payloads, and a locally stored session and settings. All of them are
 * registered with ApiJson, a source-generated System.Text.Json context. Each member's wire key
 * comes from its JsonPropertyName; members without one take the context's snake_case policy, so
 * WsConnectPayload.Os is written as "os". Many request records add a private parameterless
 * constructor marked JsonIntercept that chains to the primary constructor with default values.
 * When reading through ApiJson, keys match regardless of letter case, and numbers sent as JSON
 * strings are accepted.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// With no members, this record serializes as {}. EmptyResponse below likewise reads any JSON
/// object and keeps none of its keys, because unmatched keys are skipped.
/// </summary>
public sealed record EmptyRequest;

public sealed record EmptyResponse;

/// <summary>
/// Only "msg" is bound. Msg stays null when the error body lacks that key.
/// </summary>
public sealed record ApiError(
    [property: JsonPropertyName("msg")] string? Msg);

/// <summary>
/// Code is the only nullable member. The context sets no ignore condition, so a null Code is still
/// written as "code": null.
/// </summary>
public sealed record AuthRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("account")] string Account,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("code")] string? Code)
{
    /// <summary>
    /// Passes null for all four members; the null-forgiving operator silences warnings on the three
    /// non-nullable strings. The resulting instance has no usable values until its members are
    /// replaced.
    /// </summary>
    [JsonIntercept]
    private AuthRequest() : this(null!, null!, null!, null) { }
}

/// <summary>
/// The tokens, avatar and profile are nullable, so a response without "access_token" still
/// deserializes with AccessToken null. Code that stores the tokens has to handle that case.
/// </summary>
public sealed record AuthResponse(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("avatar")] string? Avatar,
    [property: JsonPropertyName("profile")] string? Profile,
    [property: JsonPropertyName("access_token")] string? AccessToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken);

public sealed record RefreshTokenRequest(
    [property: JsonPropertyName("refresh_token")] string RefreshToken)
{
    /// <summary>
    /// Chains with an empty string rather than a bare null. A bare null would be ambiguous between
    /// the primary constructor and the record's generated copy constructor, since both take a
    /// single reference-type argument.
    /// </summary>
    [JsonIntercept]
    private RefreshTokenRequest() : this("") { }
}

public sealed record FileDownloadLinkRequest(
    [property: JsonPropertyName("record_id")] int RecordId)
{
    /// <summary>
    /// Record id defaults to 0 here, which serializes as {"record_id":0}.
    /// </summary>
    [JsonIntercept]
    private FileDownloadLinkRequest() : this(0) { }
}

public sealed record FileDownloadLinkResponse(
    [property: JsonPropertyName("download_url")] string? DownloadUrl);

public sealed record UserSettingResponse(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("avatar")] string? Avatar);

public sealed record SsoConfigResponse(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("auth_base")] string? AuthBase);

/// <summary>
/// Both members are nullable, so an instance can be sent with neither value set. Each null is
/// written explicitly as a JSON null.
/// </summary>
public sealed record SsoTokenRequest(
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("uni_im")] string? UniIm)
{
    [JsonIntercept]
    private SsoTokenRequest() : this(null, null) { }
}

public sealed record SsoStatusResponse(
    [property: JsonPropertyName("registered")] bool Registered,
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string? Name);

public sealed record UserDetailUpdateRequest(
    [property: JsonPropertyName("avatar")] string? Avatar,
    [property: JsonPropertyName("profile")] string? Profile)
{
    [JsonIntercept]
    private UserDetailUpdateRequest() : this(null, null) { }
}

/// <summary>
/// Gender is a plain int, so a missing "gender" reads as 0. A value sent as the string "1" still
/// reads as 1 because reading numbers from strings is allowed.
/// </summary>
public sealed record UserDetailResponse(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("gender")] int Gender,
    [property: JsonPropertyName("mail")] string? Mail,
    [property: JsonPropertyName("avatar")] string? Avatar,
    [property: JsonPropertyName("profile")] string? Profile);

/// <summary>
/// All three passwords are nullable strings. This type does not compare NewPassword with
/// ConfirmPassword.
/// </summary>
public sealed record PasswordUpdateRequest(
    [property: JsonPropertyName("old_password")] string? OldPassword,
    [property: JsonPropertyName("new_password")] string? NewPassword,
    [property: JsonPropertyName("confirm_password")] string? ConfirmPassword)
{
    [JsonIntercept]
    private PasswordUpdateRequest() : this(null, null, null) { }
}

/// <summary>
/// UpdatedAt is kept as the raw string the server sends; nothing here parses it into a date.
/// </summary>
public sealed record TalkSessionItem(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("updated_at")] string? UpdatedAt);

public sealed record TalkSessionListResponse(
    [property: JsonPropertyName("items")] List<TalkSessionItem>? Items);

/// <summary>
/// Pairs a session id with the same talk_type and receiver_id keys that several request records in
/// this file use.
/// </summary>
public sealed record TalkTarget(
    [property: JsonPropertyName("session_id")] int SessionId,
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId);

public sealed record TalkSessionActionRequest(
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId)
{
    [JsonIntercept]
    private TalkSessionActionRequest() : this(0, 0) { }
}

/// <summary>
/// TalkType and ReceiverId, together with a starting RecordId and a Limit, select one page of
/// records.
/// </summary>
public sealed record MessageRecordsRequest(
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("record_id")] int RecordId,
    [property: JsonPropertyName("limit")] int Limit)
{
    /// <summary>
    /// Defaults are talk type 1, receiver 0, record 0 and limit 30. An instance built this way
    /// serializes as {"talk_type":1,"receiver_id":0,"record_id":0,"limit":30}.
    /// </summary>
    [JsonIntercept]
    private MessageRecordsRequest() : this(1, 0, 0, 30) { }
}

public sealed record MessageSearchRequest(
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("keyword")] string Keyword,
    [property: JsonPropertyName("limit")] int Limit)
{
    /// <summary>
    /// Defaults are talk type 1 and limit 20. The null keyword is written as "keyword": null.
    /// </summary>
    [JsonIntercept]
    private MessageSearchRequest() : this(1, 0, null!, 20) { }
}

public sealed record MessageSyncRequest(
    [property: JsonPropertyName("record_id")] int RecordId,
    [property: JsonPropertyName("limit")] int Limit)
{
    /// <summary>
    /// Starts from record id 0 with a limit of 20.
    /// </summary>
    [JsonIntercept]
    private MessageSyncRequest() : this(0, 20) { }
}

/// <summary>
/// Unlike most neighbouring requests, this query declares no private constructor, so instances
/// exist only through the primary constructor.
/// </summary>
public sealed record MessageFavoriteQuery(
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("page_size")] int PageSize);

/// <summary>
/// Both this page type and MessageSyncPage reuse the nested MessageRecordsResponse.MessageRecord.
/// Records from favorites, sync and history lists therefore share one shape, including Extra.
/// </summary>
public sealed record MessageFavoritePage(
    [property: JsonPropertyName("current_page")] int CurrentPage,
    [property: JsonPropertyName("is_last_page")] bool IsLastPage,
    [property: JsonPropertyName("items")] List<MessageRecordsResponse.MessageRecord>? Items);

public sealed record MessageSyncPage(
    [property: JsonPropertyName("max_record_id")] int MaxRecordId,
    [property: JsonPropertyName("is_last_page")] bool IsLastPage,
    [property: JsonPropertyName("items")] List<MessageRecordsResponse.MessageRecord>? Items);

public sealed record BlockContactRequest(
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("action")] int Action)
{
    /// <summary>
    /// The default action is 1 and the default user id is 0.
    /// </summary>
    [JsonIntercept]
    private BlockContactRequest() : this(0, 1) { }
}

public sealed record BlockedContactsResponse(
    [property: JsonPropertyName("items")] List<ContactItem>? Items);

/// <summary>
/// A missing "is_last_page" reads as false, and a missing "items" leaves Items null rather than
/// empty.
/// </summary>
public sealed record MessageRecordsResponse(
    [property: JsonPropertyName("items")] List<MessageRecord>? Items,
    [property: JsonPropertyName("is_last_page")] bool IsLastPage)
{
    /// <summary>
    /// IsRevoked is an int rather than a bool, so 0/1 values bind directly. Extra carries the
    /// payload that depends on the message type and is null when the key is absent.
    /// </summary>
    public sealed record MessageRecord(
        [property: JsonPropertyName("id")] int Id,
        [property: JsonPropertyName("source")] int Source,
        [property: JsonPropertyName("receiver_id")] int ReceiverId,
        [property: JsonPropertyName("dialog_id")] int DialogId,
        [property: JsonPropertyName("talk_type")] int TalkType,
        [property: JsonPropertyName("msg_type")] int MsgType,
        [property: JsonPropertyName("is_revoked")] int IsRevoked,
        [property: JsonPropertyName("extra")] MessageExtra? Extra);
}

/// <summary>
/// Every member is nullable, so this one type covers all message kinds: keys a kind does not send
/// stay null rather than 0. Sizes are long?, so values above 2,147,483,647 still fit. GiftNum is a
/// string even though its name suggests a count. The "votedCount" key is camelCase among snake_case
/// keys; an explicit JsonPropertyName overrides the naming policy, so it is matched exactly as
/// written, apart from letter case.
/// </summary>
public sealed record MessageExtra(
    [property: JsonPropertyName("votes")] int? Votes,
    [property: JsonPropertyName("content")] string? Content,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("duration")] int? Duration,
    [property: JsonPropertyName("size")] long? Size,
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("gift_num")] string? GiftNum,
    [property: JsonPropertyName("origin")] string? Origin,
    [property: JsonPropertyName("thumbnail")] string? Thumbnail,
    [property: JsonPropertyName("file_id")] int? FileId,
    [property: JsonPropertyName("file_name")] string? FileName,
    [property: JsonPropertyName("file_size")] long? FileSize,
    [property: JsonPropertyName("file_ext")] string? FileExt,
    [property: JsonPropertyName("width")] int? Width,
    [property: JsonPropertyName("height")] int? Height,
    [property: JsonPropertyName("invite_status")] int? InviteStatus,
    [property: JsonPropertyName("invite_type")] int? InviteType,
    [property: JsonPropertyName("minutes")] int? Minutes,
    [property: JsonPropertyName("msg_id")] int? MsgId,
    [property: JsonPropertyName("user_id")] int? UserId,
    [property: JsonPropertyName("is_payment")] int? IsPayment,
    [property: JsonPropertyName("payment_id")] int? PaymentId,
    [property: JsonPropertyName("allow_view")] int? AllowView,
    [property: JsonPropertyName("vote_id")] int? VoteId,
    [property: JsonPropertyName("vote_type")] int? VoteType,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("answer_mode")] int? AnswerMode,
    [property: JsonPropertyName("answered_num")] int? AnsweredNum,
    [property: JsonPropertyName("votedCount")] int? VotedCount,
    [property: JsonPropertyName("blurhash_url")] string? BlurhashUrl,
    [property: JsonPropertyName("download_url")] string? DownloadUrl,
    [property: JsonPropertyName("platform_type")] int? PlatformType);

public sealed record VoiceInput(string? Text);

/// <summary>
/// No member has an explicit key, so the policy gives "status", "authenticated", "audio_ready" and
/// "transcription_available".
/// </summary>
public sealed record VoiceState(string Status, bool Authenticated, bool AudioReady, bool TranscriptionAvailable);

/// <summary>
/// Status defaults to "active" when omitted. The serialized keys are "session_id",
/// "receiver_user_id" and "status".
/// </summary>
public sealed record VoiceCall(string SessionId, int ReceiverUserId, string Status = "active");
/// <summary>
/// Written under the policy-derived key "calls" as a read-only list.
/// </summary>
public sealed record VoiceHistory(IReadOnlyList<VoiceCall> Calls);

/// <summary>
/// A mutable class whose strings start as "", so missing keys leave empty strings instead of null.
/// Error is the exception and stays null. LiveKitUrl is read from "live_kit_url" through the
/// snake_case policy.
/// </summary>
public sealed class VoiceCredentials
{
    public string Status { get; set; } = "";
    public string LiveKitUrl { get; set; } = "";
    public string Token { get; set; } = "";
    /// <summary>
    /// The explicit key is needed here: the policy would turn WebRtcPluginToken into
    /// "web_rtc_plugin_token", not "webrtc_plugin_token".
    /// </summary>
    [JsonPropertyName("webrtc_plugin_token")]
    public string WebRtcPluginToken { get; set; } = "";
    public string? Error { get; set; }
}

/// <summary>
/// Follows the VoiceCredentials pattern. Role and RoomName map to "role" and "room_name", and the
/// token needs the same explicit key.
/// </summary>
public sealed class VoiceBridge
{
    public string Role { get; set; } = "";
    public string RoomName { get; set; } = "";
    [JsonPropertyName("webrtc_plugin_token")]
    public string WebRtcPluginToken { get; set; } = "";
    public string? Error { get; set; }
}

/// <summary>
/// A plain send leaves QuoteId at 0 and Quote null. Mentions is a single nullable string, with
/// MentionAll as a separate flag.
/// </summary>
public sealed record SendTextRequest(
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("client_msg_id")] string ClientMsgId,
    [property: JsonPropertyName("quote_id")] int QuoteId,
    [property: JsonPropertyName("mentions")] string? Mentions,
    [property: JsonPropertyName("mention_all")] bool MentionAll,
    [property: JsonPropertyName("quote")] MessageQuote? Quote)
{
    /// <summary>
    /// Defaults are talk type 1 and receiver 0. Text and ClientMsgId start as null despite being
    /// declared non-nullable.
    /// </summary>
    [JsonIntercept]
    private SendTextRequest() : this(1, 0, null!, null!, 0, null, false, null) { }
}

/// <summary>
/// Contact and Images are read and written through ElementToStringConverter rather than the default
/// string handling. MsgId is an int here, while SendFileRequest carries its MsgId as a string.
/// </summary>
public sealed record MessageQuote(
    [property: JsonPropertyName("content")] string? Content,
    [property: JsonPropertyName("contact"), JsonConverter(typeof(ElementToStringConverter))] string? Contact,
    [property: JsonPropertyName("images"), JsonConverter(typeof(ElementToStringConverter))] string? Images,
    [property: JsonPropertyName("location")] string? Location,
    [property: JsonPropertyName("msg_id")] int MsgId,
    [property: JsonPropertyName("nickname")] string? Nickname,
    [property: JsonPropertyName("source")] int Source,
    [property: JsonPropertyName("type")] int Type);

/// <summary>
/// MsgId and ClientMsgId are strings, and FileSize is a long, so sizes above the int range fit.
/// </summary>
public sealed record SendFileRequest(
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("msg_id")] string MsgId,
    [property: JsonPropertyName("client_msg_id")] string ClientMsgId,
    [property: JsonPropertyName("type")] int Type,
    [property: JsonPropertyName("duration")] int Duration,
    [property: JsonPropertyName("file_url")] string FileUrl,
    [property: JsonPropertyName("file_type")] int FileType,
    [property: JsonPropertyName("file_ext")] string FileExt,
    [property: JsonPropertyName("file_size")] long FileSize,
    [property: JsonPropertyName("file_name")] string FileName)
{
    /// <summary>
    /// Defaults are talk type 1; every numeric member except TalkType is 0 and every string member
    /// is null.
    /// </summary>
    [JsonIntercept]
    private SendFileRequest() : this(1, 0, null!, null!, 0, 0, null!, 0, null!, 0, null!) { }
}

public sealed record MessageDeleteRequest(
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("record_ids")] List<int> RecordIds)
{
    /// <summary>
    /// RecordIds starts as null and serializes as "record_ids": null, not an empty array.
    /// </summary>
    [JsonIntercept]
    private MessageDeleteRequest() : this(1, 0, null!) { }
}

/// <summary>
/// SplitSize and FileSize are longs, so a file or chunk size beyond 2 GB can be described.
/// </summary>
public sealed record UploadInitRequest(
    [property: JsonPropertyName("hash_info")] bool HashInfo,
    [property: JsonPropertyName("drive")] int Drive,
    [property: JsonPropertyName("upload_type")] int UploadType,
    [property: JsonPropertyName("part_no")] int PartNo,
    [property: JsonPropertyName("file_ext")] string? FileExt,
    [property: JsonPropertyName("split_size")] long SplitSize,
    [property: JsonPropertyName("file_name")] string? FileName,
    [property: JsonPropertyName("file_size")] long FileSize)
{
    /// <summary>
    /// Defaults are upload type 10 and hash_info false, with every other number 0 and both strings
    /// null. Such an instance is written with "upload_type":10 and "file_name":null.
    /// </summary>
    [JsonIntercept]
    private UploadInitRequest() : this(false, 0, 10, 0, null!, 0, null!, 0) { }
}

/// <summary>
/// SecurityEnable is an int flag rather than a bool.
/// </summary>
public sealed record UploadInitResponse(
    [property: JsonPropertyName("drive")] int Drive,
    [property: JsonPropertyName("upload_type")] int UploadType,
    [property: JsonPropertyName("security_enable")] int SecurityEnable,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("upload_id")] string? UploadId,
    [property: JsonPropertyName("split_size")] long SplitSize,
    [property: JsonPropertyName("file_name")] string? FileName,
    [property: JsonPropertyName("file_size")] long FileSize);

/// <summary>
/// Echoes upload_id, part_no and split_size, alongside the url given for the part.
/// </summary>
public sealed record UploadPartResponse(
    [property: JsonPropertyName("drive")] int Drive,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("part_no")] int PartNo,
    [property: JsonPropertyName("split_size")] long SplitSize,
    [property: JsonPropertyName("upload_id")] string? UploadId);

public sealed record UserIdRequest(
    [property: JsonPropertyName("user_id")] int UserId)
{
    [JsonIntercept]
    private UserIdRequest() : this(0) { }
}

public sealed record ContactDetailResponse(
    [property: JsonPropertyName("remark")] string? Remark,
    [property: JsonPropertyName("detail")] ContactItem? Detail,
    [property: JsonPropertyName("group_count")] int GroupCount);
public sealed record ContactRemarkRequest(
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("remark")] string Remark)
{
    /// <summary>
    /// Remark starts as null here even though it is declared non-nullable.
    /// </summary>
    [JsonIntercept]
    private ContactRemarkRequest() : this(0, null!) { }
}

/// <summary>
/// Dictionary keys are not renamed by the property naming policy, so map keys keep the exact text
/// the server sends. The values have to be JSON strings.
/// </summary>
public sealed record OnlineStatusResponse(
    [property: JsonPropertyName("items")] Dictionary<string, string>? Items);

public sealed record GroupIdRequest(
    [property: JsonPropertyName("group_id")] int GroupId)
{
    [JsonIntercept]
    private GroupIdRequest() : this(0) { }
}

/// <summary>
/// Members stays an unparsed JsonElement, which is why JsonElement has its own registration in
/// ApiJson. It is null when the key is absent.
/// </summary>
public sealed record GroupDetailResponse(
    [property: JsonPropertyName("group_id")] int GroupId,
    [property: JsonPropertyName("group_name")] string? GroupName,
    [property: JsonPropertyName("avatar")] string? Avatar,
    [property: JsonPropertyName("profile")] string? Profile,
    [property: JsonPropertyName("leader")] int Leader,
    [property: JsonPropertyName("creator_id")] int CreatorId,
    [property: JsonPropertyName("is_manager")] bool IsManager,
    [property: JsonPropertyName("members")] System.Text.Json.JsonElement? Members);

public sealed record GroupMemberListResponse(
    [property: JsonPropertyName("items")] List<GroupMemberItem>? Items);

public sealed record GroupCreateRequest(
    [property: JsonPropertyName("user_ids")] List<int> UserIds)
{
    /// <summary>
    /// The cast picks the List&lt;int&gt; primary constructor over the generated copy constructor;
    /// a bare null would be ambiguous between them.
    /// </summary>
    [JsonIntercept]
    private GroupCreateRequest() : this((List<int>)null!) { }
}

public sealed record GroupCreateResponse(
    [property: JsonPropertyName("group_id")] int GroupId,
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("group_name")] string? GroupName,
    [property: JsonPropertyName("avatar")] string? Avatar,
    [property: JsonPropertyName("profile")] string? Profile,
    [property: JsonPropertyName("leader")] int Leader);

/// <summary>
/// FileSize is a string while Bytes is a long, so the same size can be sent in two forms.
/// </summary>
public sealed record SendImageRequest(
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("file_url")] string FileUrl,
    [property: JsonPropertyName("file_size")] string FileSize,
    [property: JsonPropertyName("msg_id")] string MsgId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("bytes")] long Bytes)
{
    [JsonIntercept]
    private SendImageRequest() : this(1, 0, null!, null!, null!, null!, null!, 0) { }
}

public sealed record MessageRevokeRequest(
    [property: JsonPropertyName("record_id")] int RecordId)
{
    [JsonIntercept]
    private MessageRevokeRequest() : this(0) { }
}

public sealed record MessageEditRequest(
    [property: JsonPropertyName("record_id")] int RecordId,
    [property: JsonPropertyName("content")] string Content)
{
    [JsonIntercept]
    private MessageEditRequest() : this(0, null!) { }
}

/// <summary>
/// Has the same keys as MessageEditRequest but no private constructor.
/// </summary>
public sealed record MessageEdit(
    [property: JsonPropertyName("record_id")] int RecordId,
    [property: JsonPropertyName("content")] string Content);

public sealed record UploadImageResponse(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("bytes")] long Bytes);

public sealed record ChatImageRequest(
    [property: JsonPropertyName("path")] string Path)
{
    /// <summary>
    /// As with GroupCreateRequest, the string cast keeps null from matching the record's copy
    /// constructor.
    /// </summary>
    [JsonIntercept]
    private ChatImageRequest() : this((string)null!) { }
}

public sealed record ChatImageResponse(
    [property: JsonPropertyName("src")] string? Src);

/// <summary>
/// Scene is an int selector sent alongside the search keyword.
/// </summary>
public sealed record ContactSearchRequest(
    [property: JsonPropertyName("scene")] int Scene,
    [property: JsonPropertyName("keyword")] string Keyword)
{
    [JsonIntercept]
    private ContactSearchRequest() : this(0, null!) { }
}

public sealed record ContactSearchResponse(
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("items")] List<ContactItem>? Items);

/// <summary>
/// Remark is optional, and no private constructor is declared.
/// </summary>
public sealed record ContactApplyCreateRequest(
    [property: JsonPropertyName("friend_id")] int FriendId,
    [property: JsonPropertyName("remark")] string? Remark);

public sealed record ContactApplyListResponse(
    [property: JsonPropertyName("items")] List<ContactApplyItem>? Items);

public sealed record ContactApplyActionRequest(
    [property: JsonPropertyName("apply_id")] int ApplyId,
    [property: JsonPropertyName("remark")] string? Remark)
{
    [JsonIntercept]
    private ContactApplyActionRequest() : this(0, null) { }
}

public sealed record UnreadNumResponse(
    [property: JsonPropertyName("contact_apply_num")] int ContactApplyNum);

/// <summary>
/// Event and Payload take the policy keys "event" and "payload". Payload remains a JsonElement, so
/// a frame can be read before its event is known and the payload parsed later into a specific
/// record.
/// </summary>
public sealed record WsFrame(
    string? Event,
    System.Text.Json.JsonElement? Payload,
    [property: JsonPropertyName("access_token")] string? AccessToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken);

/// <summary>
/// Payload is typed object?, so one frame type can carry any payload. Its JSON form follows the
/// runtime type of the value assigned.
/// </summary>
public sealed record WsOutFrame(
    string Event,
    object? Payload);

/// <summary>
/// No explicit keys are set, so the policy yields "version", "platform", "device", "locale", "os"
/// and "ip".
/// </summary>
public sealed record WsConnectPayload(
    string Version,
    string Platform,
    string Device,
    string Locale,
    string Os,
    string Ip);

/// <summary>
/// Record has no explicit key and is read from "record" through the policy.
/// </summary>
public sealed record WsImMessagePayload(
    [property: JsonPropertyName("sender_id")] int SenderId,
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    MessageRecordsResponse.MessageRecord? Record)
{
    /// <summary>
    /// Content goes through ElementToStringConverter rather than the default string handling.
    /// </summary>
    [JsonConverter(typeof(ElementToStringConverter))]
    [JsonPropertyName("content")] public string? Content { get; set; }
    /// <summary>
    /// The C# name differs from the wire key "data". As an object-typed property, it holds whatever
    /// JSON value arrives, as a JsonElement.
    /// </summary>
    [JsonPropertyName("data")] public object? ContentData { get; set; }
}

public sealed record WsRevokePayload(
    [property: JsonPropertyName("sender_id")] int SenderId,
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("msg_id")] int MsgId);

public sealed record WsKeyboardPayload(
    [property: JsonPropertyName("sender_id")] int SenderId,
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId);

/// <summary>
/// Status is a string here rather than a numeric code, and Platform may be null.
/// </summary>
public sealed record WsContactStatusPayload(
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("platform")] string? Platform);

/// <summary>
/// "baseUrl" is camelCase while the other keys are snake_case, and the explicit names override the
/// policy. Saved JSON has to keep these spellings, up to letter case, to read back into the same
/// members.
/// </summary>
public sealed record StoredSession(
    [property: JsonPropertyName("baseUrl")] string BaseUrl,
    [property: JsonPropertyName("uid")] int Uid,
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("user_name")] string UserName,
    [property: JsonPropertyName("avatar")] string Avatar);

public sealed record AppSettings(
    [property: JsonPropertyName("baseUrl")] string BaseUrl)
{
    /// <summary>
    /// Uses string.Empty, a string-typed value, so the call is not ambiguous with the copy
    /// constructor. A fresh settings object has an empty BaseUrl.
    /// </summary>
    [JsonIntercept]
    private AppSettings() : this(string.Empty) { }
}

// Holds the options every listed type shares: snake_case lower naming, case-insensitive key
// matching, and numbers readable from strings. Types reached through members of a listed type,
// such as MessageRecordsResponse.MessageRecord, get generated metadata too. A new root model needs
// a JsonSerializable entry here before ApiJson can serialize it directly.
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
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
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
