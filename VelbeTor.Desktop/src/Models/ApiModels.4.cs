/*
 * Declares the JSON request and response bodies exchanged with the chat server's HTTP API, each a
 * plain mutable class whose wire names are fixed by JsonPropertyName. The requests cover login and
 * token refresh, profile and password changes, sessions, message history, search, sync and
 * favorites, sending, editing and revoking messages, uploads, contacts and groups, and the
 * responses mirror them. The classes hold no logic and share no state: a caller fills a request,
 * serializes it, and deserializes the reply into the matching response type. Nullable properties
 * stay null when the server omits a field, while non-nullable ones keep their initializer or the
 * type's default.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// Has no properties, so it serializes as an empty JSON object and can be passed where a call
/// requires a body but sends no fields.
/// </summary>
public sealed class EmptyRequest
{
}

/// <summary>
/// Reads only the status fields; other fields in the reply are skipped by the deserializer under
/// default options. Code is nullable, so a reply without "code" leaves null rather than 0, and a
/// missing status can be told apart from a zero status.
/// </summary>
public sealed class EmptyResponse
{
    [JsonPropertyName("code")]
    public int? Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>
/// Unlike EmptyResponse, Code here is a plain int, so an error body without "code" reads as 0, and
/// Message falls back to the empty string, never null.
/// </summary>
public sealed class ApiError
{
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

public sealed class AuthRequest
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    [JsonPropertyName("password")]
    public string Password { get; set; } = "";
}

/// <summary>
/// Both tokens default to empty strings, so a reply that lacks a token yields "" rather than null,
/// and a null check alone will not catch a missing token.
/// </summary>
public sealed class AuthResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = "";

    /// <summary>
    /// The two lifetimes are integers with no unit stated in this code; a missing field reads as 0.
    /// </summary>
    [JsonPropertyName("access_token_expires_in")]
    public int AccessTokenExpiresIn { get; set; }

    [JsonPropertyName("refresh_token_expires_in")]
    public int RefreshTokenExpiresIn { get; set; }
}

public sealed class RefreshTokenRequest
{
    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; } = "";
}

public sealed class FileDownloadLinkRequest
{
    [JsonPropertyName("download_as_name")]
    public string DownloadAsName { get; set; } = "";

    /// <summary>
    /// Defaults to 2592000 when the caller does not set it, so every request carries an expiry even
    /// if none was chosen.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; } = 2592000;

    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    /// <summary>
    /// Url is nullable, unlike Path; when left null it is still written as JSON null unless the
    /// serializer options ignore nulls.
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }
}

public sealed class FileDownloadLinkResponse
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }
}

public sealed class UserSettingResponse
{
    [JsonPropertyName("setting")]
    public UserSettingInfo? Setting { get; set; }
}

/// <summary>
/// All endpoint fields are nullable, so a reply with enabled false and no URLs deserializes without
/// error; Enabled and each value need checking before a sign-in request is built from them.
/// </summary>
public sealed class SsoConfigResponse
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("authorize_url")]
    public string? AuthorizeUrl { get; set; }

    [JsonPropertyName("token_url")]
    public string? TokenUrl { get; set; }

    [JsonPropertyName("client_id")]
    public string? ClientId { get; set; }

    [JsonPropertyName("client_secret")]
    public string? ClientSecret { get; set; }

    [JsonPropertyName("redirect_uri")]
    public string? RedirectUri { get; set; }

    [JsonPropertyName("scope")]
    public string? Scope { get; set; }
}

public sealed class SsoTokenRequest
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";
}

/// <summary>
/// The four flags read as false when absent, so a missing "available" cannot be told apart from an
/// explicit false.
/// </summary>
public sealed class SsoStatusResponse
{
    [JsonPropertyName("authenticated")]
    public bool Authenticated { get; set; }

    [JsonPropertyName("auth_required")]
    public bool AuthRequired { get; set; }

    [JsonPropertyName("available")]
    public bool Available { get; set; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("login_url")]
    public string? LoginUrl { get; set; }

    /// <summary>
    /// Token stays null when the reply carries no token object.
    /// </summary>
    [JsonPropertyName("token")]
    public SsoStatusTokenPayload? Token { get; set; }
}

/// <summary>
/// Nickname and Avatar default to "" and Gender to 0, so a request built without them still sends
/// those fields with empty or zero values; Motto and Birthday are nullable and go out as null when
/// unset.
/// </summary>
public sealed class UserDetailUpdateRequest
{
    [JsonPropertyName("nickname")]
    public string Nickname { get; set; } = "";

    [JsonPropertyName("avatar")]
    public string Avatar { get; set; } = "";

    [JsonPropertyName("gender")]
    public int Gender { get; set; }

    [JsonPropertyName("motto")]
    public string? Motto { get; set; }

    [JsonPropertyName("birthday")]
    public string? Birthday { get; set; }
}

public sealed class UserDetailResponse
{
    [JsonPropertyName("user")]
    public UserProfile? User { get; set; }
}

/// <summary>
/// All three passwords are sent exactly as given; nothing here compares NewPassword with
/// ConfirmPassword.
/// </summary>
public sealed class PasswordUpdateRequest
{
    [JsonPropertyName("old_password")]
    public string OldPassword { get; set; } = "";

    [JsonPropertyName("new_password")]
    public string NewPassword { get; set; } = "";

    [JsonPropertyName("confirm_password")]
    public string ConfirmPassword { get; set; } = "";
}

/// <summary>
/// One row of the session list. The is_* fields are integers rather than booleans, so the server
/// has to send numbers such as 0 or 1; System.Text.Json throws a JsonException if one of them
/// arrives as true or false.
/// </summary>
public sealed class TalkSessionItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    /// <summary>
    /// ToFromId is nullable here but a plain int in TalkTarget and the session action requests, so
    /// code that builds those from a session item has to choose what to send when it is null.
    /// </summary>
    [JsonPropertyName("to_from_id")]
    public int? ToFromId { get; set; }

    [JsonPropertyName("to_from_name")]
    public string? ToFromName { get; set; }

    [JsonPropertyName("avatar")]
    public string? Avatar { get; set; }

    [JsonPropertyName("is_robot")]
    public int IsRobot { get; set; }

    [JsonPropertyName("is_top")]
    public int IsTop { get; set; }

    [JsonPropertyName("is_disturb")]
    public int IsDisturb { get; set; }

    [JsonPropertyName("is_online")]
    public int IsOnline { get; set; }

    [JsonPropertyName("is_robot_display")]
    public int IsRobotDisplay { get; set; }

    [JsonPropertyName("remark")]
    public string? Remark { get; set; }

    [JsonPropertyName("unread_num")]
    public int UnreadNum { get; set; }

    /// <summary>
    /// MsgText and UpdatedAt default to "", so the list always gets a string even when the fields
    /// are missing; UpdatedAt stays a raw string and is not parsed as a date here.
    /// </summary>
    [JsonPropertyName("msg_text")]
    public string MsgText { get; set; } = "";

    [JsonPropertyName("updated_at")]
    public string UpdatedAt { get; set; } = "";

    [JsonPropertyName("is_disable")]
    public int IsDisable { get; set; }

    [JsonPropertyName("is_blocked")]
    public int IsBlocked { get; set; }

    /// <summary>拉黑发起方标记（取自 is_disable）；需配合 IsBlocked == 1 一起判断。</summary>
    public int IsDisableSource => IsDisable;

    /// <summary>群阅读量（群会话列表展示）。</summary>
    [JsonPropertyName("read_num")]
    public int ReadNum { get; set; }

    /// <summary>群成员数（群会话列表展示）。</summary>
    [JsonPropertyName("member_num")]
    public int MemberNum { get; set; }

    /// <summary>对方 @ 我的消息条数。</summary>
    [JsonPropertyName("unread_at_user_num")]
    public int UnreadAtUserNum { get; set; }

    /// <summary>是否为全量刷新。</summary>
    [JsonPropertyName("is_full_refresh")]
    public bool IsFullRefresh { get; set; }

    /// <summary>全量刷新时服务端回填的 userList。</summary>
    [JsonPropertyName("user_list")]
    public List<string> UserList { get; set; } = [];
}

/// <summary>
/// Carries the status fields alongside the page, unlike most other list responses in this file,
/// which hold items only; Code is nullable, so its absence stays distinct from 0.
/// </summary>
public sealed class TalkSessionListResponse
{
    [JsonPropertyName("items")]
    public List<TalkSessionItem> Items { get; set; } = [];

    /// <summary>下一页游标；空时表示已是末页。</summary>
    [JsonPropertyName("next_cursor")]
    public string NextCursor { get; set; } = "";

    [JsonPropertyName("code")]
    public int? Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

/// <summary>
/// Identifies a conversation by type and peer id; both are plain ints, so an unset target
/// serializes as 0 and 0.
/// </summary>
public sealed class TalkTarget
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("to_from_id")]
    public int ToFromId { get; set; }
}

/// <summary>
/// Action and Remark are nullable and either may be left unset; under default options a null is
/// still written as JSON null rather than omitted.
/// </summary>
public sealed class TalkSessionActionRequest
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("to_from_id")]
    public int ToFromId { get; set; }

    [JsonPropertyName("action")]
    public int? Action { get; set; }

    [JsonPropertyName("remark")]
    public string? Remark { get; set; }
}

/// <summary>
/// A request built with no changes sends record_id 0 and limit 20; what record id 0 selects is
/// decided by the server.
/// </summary>
public sealed class MessageRecordsRequest
{
    [JsonPropertyName("msg_type")]
    public int MsgType { get; set; }

    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("to_from_id")]
    public int ToFromId { get; set; }

    [JsonPropertyName("record_id")]
    public int RecordId { get; set; }

    [JsonPropertyName("limit")]
    public int Limit { get; set; } = 20;
}

public sealed class MessageSearchRequest
{
    [JsonPropertyName("msg_type")]
    public int MsgType { get; set; }

    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("to_from_id")]
    public int ToFromId { get; set; }

    /// <summary>首屏游标（0 = 从头）。</summary>
    [JsonPropertyName("cursor")]
    public int Cursor { get; set; }

    /// <summary>
    /// Defaults to 20, the same page size as MessageRecordsRequest.
    /// </summary>
    [JsonPropertyName("limit")]
    public int Limit { get; set; } = 20;
}

/// <summary>
/// Sequence defaults to 0 and Limit to 100, five times the default of the history and search
/// requests.
/// </summary>
public sealed class MessageSyncRequest
{
    [JsonPropertyName("sequence")]
    public int Sequence { get; set; }

    [JsonPropertyName("limit")]
    public int Limit { get; set; } = 100;
}

/// <summary>
/// Both fields are nullable, so either may be left unset; whether a null is written or omitted
/// depends on the serializer options.
/// </summary>
public sealed class MessageFavoriteQuery
{
    [JsonPropertyName("since_id")]
    public int? SinceId { get; set; }

    [JsonPropertyName("limit")]
    public int? Limit { get; set; }
}

/// <summary>
/// Items starts as an empty list, so a reply without "items" still yields an empty list rather than
/// null; an explicit JSON null would replace it with null.
/// </summary>
public sealed class MessageFavoritePage
{
    [JsonPropertyName("items")]
    public List<TalkRecordsItem> Items { get; set; } = [];

    /// <summary>下一页游标；空表示无更多。</summary>
    [JsonPropertyName("next_cursor")]
    public string NextCursor { get; set; } = "";
}

public sealed class MessageSyncPage
{
    [JsonPropertyName("items")]
    public List<TalkRecordsItem> Items { get; set; } = [];

    /// <summary>下一页游标；空表示已无更多。</summary>
    [JsonPropertyName("next_cursor")]
    public string NextCursor { get; set; } = "";
}

/// <summary>
/// Action is a plain int whose only default is 0, so the block or unblock code always comes from
/// the caller.
/// </summary>
public sealed class BlockContactRequest
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("action")]
    public int Action { get; set; }
}

public sealed class BlockedContactsResponse
{
    [JsonPropertyName("items")]
    public List<ContactListItem> Items { get; set; } = [];
}

/// <summary>
/// Rows reads as 0 when absent; Items.Count gives the number of records actually returned.
/// </summary>
public sealed class MessageRecordsResponse
{
    [JsonPropertyName("items")]
    public List<TalkRecordsItem> Items { get; set; } = [];

    [JsonPropertyName("rows")]
    public int Rows { get; set; }
}

/// <summary>消息附属信息（引用/编辑/群公告/语音）。</summary>
public sealed class MessageExtra
{
    /// <summary>被引用的消息 ID。</summary>
    [JsonPropertyName("quote")]
    public string? Quote { get; set; }

    /// <summary>群公告（extra.notice）。</summary>
    [JsonPropertyName("notice")]
    public GroupNoticeInfo? Notice { get; set; }

    /// <summary>@ 提及列表（extra.at_user_ids）。</summary>
    [JsonPropertyName("at_user_ids")]
    public List<string>? AtUserIds { get; set; }

    /// <summary>@ 提及的 user_id 列表（extra.at_user_id_list）。</summary>
    [JsonPropertyName("at_user_id_list")]
    public List<int>? AtUserIdList { get; set; }

    /// <summary>编辑历史（extra.edit）。</summary>
    [JsonPropertyName("edit")]
    public List<MessageEdit>? Edit { get; set; }

    /// <summary>语音通话（extra.voice）。</summary>
    [JsonPropertyName("voice")]
    public VoiceInput? Voice { get; set; }
}

/// <summary>语音/视频通话信息（extra.voice）。</summary>
public sealed class VoiceInput
{
    /// <summary>
    /// Every field is nullable, so a voice extra can arrive partly filled; Duration and
    /// CallDuration are strings, not numbers, and are not parsed here.
    /// </summary>
    [JsonPropertyName("room_name")]
    public string? RoomName { get; set; }

    [JsonPropertyName("user_token")]
    public string? UserToken { get; set; }

    [JsonPropertyName("duration")]
    public string? Duration { get; set; }

    [JsonPropertyName("call_duration")]
    public string? CallDuration { get; set; }

    [JsonPropertyName("state")]
    public VoiceState? State { get; set; }

    [JsonPropertyName("calls")]
    public List<VoiceCall>? Calls { get; set; }

    [JsonPropertyName("histories")]
    public List<VoiceHistory>? Histories { get; set; }
}

/// <summary>
/// All five are plain ints that read as 0 when missing, so a zero value cannot be told apart from
/// an absent one.
/// </summary>
public sealed class VoiceState
{
    [JsonPropertyName("clock")]
    public int Clock { get; set; }

    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("phone")]
    public int Phone { get; set; }

    [JsonPropertyName("operate")]
    public int Operate { get; set; }

    [JsonPropertyName("my_operate")]
    public int MyOperate { get; set; }
}

/// <summary>
/// Action and State are integer codes that read as 0 when absent; Duration is a string, as in
/// VoiceInput.
/// </summary>
public sealed class VoiceCall
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("avatar")]
    public string? Avatar { get; set; }

    [JsonPropertyName("action")]
    public int Action { get; set; }

    [JsonPropertyName("state")]
    public int State { get; set; }

    [JsonPropertyName("duration")]
    public string? Duration { get; set; }
}

/// <summary>
/// CreatedAt is kept as a raw nullable string and is not parsed as a time here.
/// </summary>
public sealed class VoiceHistory
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("to_from_id")]
    public int ToFromId { get; set; }

    [JsonPropertyName("user_id")]
    public int UserId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }
}

/// <summary>通话凭证请求体。</summary>
public sealed class VoiceCredentials
{
    /// <summary>
    /// RoomName defaults to "", and UserId is a nullable string here, not the int used for user ids
    /// in most request bodies in this file.
    /// </summary>
    [JsonPropertyName("room_name")]
    public string RoomName { get; set; } = "";

    [JsonPropertyName("user_id")]
    public string? UserId { get; set; }

    [JsonPropertyName("nickname")]
    public string? Nickname { get; set; }
}

/// <summary>通话凭证响应体。</summary>
public sealed class VoiceBridge
{
    /// <summary>可能为空字符串。</summary>
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [JsonPropertyName("room")]
    public string? Room { get; set; }
}

/// <summary>
/// Extra is optional; leaving it null sends the text with no quote, mentions or other extra data
/// attached.
/// </summary>
public sealed class SendTextRequest
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("receiver_id")]
    public int ReceiverId { get; set; }

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("extra")]
    public MessageExtra? Extra { get; set; }
}

public sealed class MessageQuote
{
    [JsonPropertyName("msg_id")]
    public string MsgId { get; set; } = "";

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = "";

    /// <summary>
    /// UserId and CreatedAt are strings here, while most other models in this file use int for user
    /// ids.
    /// </summary>
    [JsonPropertyName("user_id")]
    public string UserId { get; set; } = "";

    [JsonPropertyName("nickname")]
    public string Nickname { get; set; } = "";

    [JsonPropertyName("avatar")]
    public string? Avatar { get; set; }

    [JsonPropertyName("remark")]
    public string? Remark { get; set; }

    [JsonPropertyName("msg_type")]
    public int MsgType { get; set; }

    [JsonPropertyName("is_revoke")]
    public int IsRevoke { get; set; }

    /// <summary>
    /// Body is held as a raw JsonElement; if "body" is missing it is the default element with
    /// ValueKind Undefined, and most reads on such an element throw InvalidOperationException, so
    /// ValueKind needs checking first.
    /// </summary>
    [JsonPropertyName("body")]
    public System.Text.Json.JsonElement Body { get; set; }
}

/// <summary>
/// Describes a file before its upload; Size is a long, so byte counts above int.MaxValue (about 2
/// GB) fit, and Hash and ClientExt may be left null.
/// </summary>
public sealed class UploadInitRequest
{
    [JsonPropertyName("client_ext")]
    public string? ClientExt { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("hash")]
    public string? Hash { get; set; }
}

/// <summary>
/// The status text uses "msg", not "message" as in the other responses, and Code is a plain int
/// that reads as 0 when absent; IsExists is an integer flag, not a bool.
/// </summary>
public sealed class UploadInitResponse
{
    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    [JsonPropertyName("is_exists")]
    public int IsExists { get; set; }

    [JsonPropertyName("exists_source")]
    public string? ExistsSource { get; set; }

    [JsonPropertyName("file_id")]
    public string? FileId { get; set; }

    [JsonPropertyName("attachment_id")]
    public string? AttachmentId { get; set; }

    [JsonPropertyName("part_size")]
    public long PartSize { get; set; }

    [JsonPropertyName("part_number")]
    public int PartNumber { get; set; }
}

/// <summary>
/// Complete reads false when absent and Path stays null, so a reply that carries only an error code
/// leaves both unset.
/// </summary>
public sealed class UploadPartResponse
{
    [JsonPropertyName("complete")]
    public bool Complete { get; set; }

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("code")]
    public int? Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

public sealed class UserIdRequest
{
    [JsonPropertyName("user_id")]
    public int UserId { get; set; }
}

public sealed class ContactDetailResponse
{
    [JsonPropertyName("detail")]
    public ContactDetail? Detail { get; set; }
}

public sealed class ContactRemarkRequest
{
    [JsonPropertyName("friend_id")]
    public int FriendId { get; set; }

    [JsonPropertyName("remarks")]
    public string? Remarks { get; set; }
}

/// <summary>
/// Online state is an int, matching TalkSessionItem.IsOnline, not a bool.
/// </summary>
public sealed class OnlineStatusResponse
{
    [JsonPropertyName("is_online")]
    public int IsOnline { get; set; }
}

public sealed class GroupIdRequest
{
    [JsonPropertyName("group_id")]
    public int GroupId { get; set; }
}

public sealed class GroupDetailResponse
{
    [JsonPropertyName("detail")]
    public GroupDetail? Detail { get; set; }
}

/// <summary>
/// Ids defaults to an empty list, so a request built without members still sends an empty array;
/// Avatar is optional.
/// </summary>
public sealed class GroupCreateRequest
{
    [JsonPropertyName("ids")]
    public List<int> Ids { get; set; } = [];

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("avatar")]
    public string? Avatar { get; set; }
}

public sealed class GroupCreateResponse
{
    [JsonPropertyName("group_id")]
    public int GroupId { get; set; }
}

/// <summary>
/// Refers to an already uploaded file by its FileId string instead of carrying image bytes; Extra
/// works as in SendTextRequest.
/// </summary>
public sealed class SendImageRequest
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("receiver_id")]
    public int ReceiverId { get; set; }

    [JsonPropertyName("file_id")]
    public string FileId { get; set; } = "";

    [JsonPropertyName("extra")]
    public MessageExtra? Extra { get; set; }
}

/// <summary>
/// Targets one message by MsgId within the conversation given by TalkType and ReceiverId; MsgId
/// defaults to "" when not set.
/// </summary>
public sealed class MessageRevokeRequest
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("receiver_id")]
    public int ReceiverId { get; set; }

    [JsonPropertyName("msg_id")]
    public string MsgId { get; set; } = "";
}

/// <summary>
/// Same target fields as MessageRevokeRequest plus the full new Content, which defaults to "" when
/// not set.
/// </summary>
public sealed class MessageEditRequest
{
    [JsonPropertyName("talk_type")]
    public int TalkType { get; set; }

    [JsonPropertyName("receiver_id")]
    public int ReceiverId { get; set; }

    [JsonPropertyName("msg_id")]
    public string MsgId { get; set; } = "";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";
}

/// <summary>
/// Shares most fields with UploadInitResponse and adds PartNumberSend, but Code and IsExists are
/// nullable and the status text uses "message", so the two types do not read the same JSON the same
/// way.
/// </summary>
public sealed class UploadImageResponse
{
    [JsonPropertyName("code")]
    public int? Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("is_exists")]
    public int? IsExists { get; set; }

    [JsonPropertyName("exists_source")]
    public string? ExistsSource { get; set; }

    [JsonPropertyName("file_id")]
    public string? FileId { get; set; }

    [JsonPropertyName("attachment_id")]
    public string? AttachmentId { get; set; }

    [JsonPropertyName("part_size")]
    public long PartSize { get; set; }

    [JsonPropertyName("part_number")]
    public int PartNumber { get; set; }

    [JsonPropertyName("part_number_send")]
    public int PartNumberSend { get; set; }
}

/// <summary>
/// Image ids are strings; an empty list is sent as an empty array.
/// </summary>
public sealed class ChatImageRequest
{
    [JsonPropertyName("image_ids")]
    public List<string> ImageIds { get; set; } = [];
}

public sealed class ChatImageResponse
{
    [JsonPropertyName("images")]
    public List<ChatImageItem> Images { get; set; } = [];
}

public sealed class ContactListResponse
{
    [JsonPropertyName("items")]
    public List<ContactListItem> Items { get; set; } = [];
}

/// <summary>
/// User stays null when the reply has no "user" object.
/// </summary>
public sealed class ContactSearchResponse
{
    [JsonPropertyName("user")]
    public ContactSearchUser? User { get; set; }
}

public sealed class ContactApplyListResponse
{
    [JsonPropertyName("items")]
    public List<ContactApplyItem> Items { get; set; } = [];
}

public sealed class ContactApplyActionRequest
{
    [JsonPropertyName("apply_id")]
    public int ApplyId { get; set; }

    [JsonPropertyName("action")]
    public int Action { get; set; }
}

public sealed class UnreadNumResponse
{
    [JsonPropertyName("unread_num")]
    public int UnreadNum { get; set; }
}

public sealed class GroupListResponse
{
    [JsonPropertyName("items")]
    public List<GroupListItem> Items { get; set; } = [];
}
