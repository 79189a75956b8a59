/*
 * Defines the immutable JSON shapes the desktop client exchanges with its server for text, file
 * and image messages, message history, voice calls, contacts, groups and uploads. Request records
 * are serialized into request bodies and response records are read back. Nearly every property is
 * tied to a snake_case wire key through JsonPropertyName, so renaming a C# parameter leaves the
 * wire format alone, while editing a key string changes it. Payloads whose shape varies by message
 * kind are kept as raw JsonElement values for later parsing. The records hold no logic and share
 * no state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models
{
    /// <summary>
    /// Unlike every other record here, this one carries no JsonPropertyName attributes, so its wire
    /// names come from the property names Body and Quote as shaped by whatever naming policy the
    /// serializer options apply. Quote defaults to null, so a plain text send needs only Body.
    /// </summary>
    public sealed record SendTextRequest(string Body, MessageQuote? Quote = null);

    /// <summary>
    /// Describes the message being replied to. QuoteBody and QuoteExtra stay as raw JsonElement
    /// values because their shape depends on the quoted message's kind; callers parse them once
    /// QuoteType is known. QuoteSendTalkType is a string here, while TalkSessionActionRequest
    /// carries its talk type as an int.
    /// </summary>
    public sealed record MessageQuote(
        [property: JsonPropertyName("quote_id")] string QuoteId,
        [property: JsonPropertyName("quote_type")] int QuoteType,
        [property: JsonPropertyName("quote_body")] JsonElement? QuoteBody,
        [property: JsonPropertyName("quote_extra")] JsonElement? QuoteExtra,
        [property: JsonPropertyName("quote_send_talk_type")] string? QuoteSendTalkType,
        [property: JsonPropertyName("quote_send_id")] long QuoteSendId);

    /// <summary>
    /// FileId and FileSize travel as JSON strings here, while FileBody reads FileId back as a long.
    /// Reusing a value from one record in the other therefore needs an explicit conversion.
    /// FileType is an int whose meaning the server defines.
    /// </summary>
    public sealed record SendFileRequest(
        [property: JsonPropertyName("send_talk_type")] string SendTalkType,
        [property: JsonPropertyName("receiver_id")] long ReceiverId,
        [property: JsonPropertyName("file_id")] string FileId,
        [property: JsonPropertyName("file_name")] string FileName,
        [property: JsonPropertyName("file_size")] string FileSize,
        [property: JsonPropertyName("file_type")] int FileType,
        [property: JsonPropertyName("file_ext")] string FileExt);

    /// <summary>
    /// Carries the same four wire keys as SendImageRequest, in a different declaration order.
    /// ImageId is a string here, but ImageBody reads image_id back as a long. ClientMsgNo may be
    /// null.
    /// </summary>
    public sealed record ChatImageRequest(
        [property: JsonPropertyName("client_msg_no")] string? ClientMsgNo,
        [property: JsonPropertyName("send_talk_type")] string SendTalkType,
        [property: JsonPropertyName("image_id")] string ImageId,
        [property: JsonPropertyName("receiver_id")] long ReceiverId);

    /// <summary>
    /// The server returns every field as a string, including the timestamps, so nothing in this
    /// record parses dates. A JSON number arriving in any of these properties makes default
    /// System.Text.Json deserialization throw.
    /// </summary>
    public sealed record ChatImageResponse(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("extra_file_url")] string ExtraFileUrl,
        [property: JsonPropertyName("original_img_url_original")] string OriginalImageUrlOriginal,
        [property: JsonPropertyName("created_at")] string CreatedAt,
        [property: JsonPropertyName("updated_at")] string UpdatedAt);

    /// <summary>
    /// Id targets a single message and Ids a batch. Both are nullable, and Ids defaults to null so
    /// a one-message delete can pass only Id. Whether null members are written out or dropped
    /// depends on the serializer options.
    /// </summary>
    public sealed record MessageDeleteRequest(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("ids")] IReadOnlyList<string>? Ids = null);

    public sealed record MessageRevokeRequest([property: JsonPropertyName("id")] string Id);

    /// <summary>
    /// EditType is an int code and Body is the replacement content as a plain string. The server
    /// echoes the stored change back as a MessageEdit.
    /// </summary>
    public sealed record MessageEditRequest(
        [property: JsonPropertyName("message_id")] string MessageId,
        [property: JsonPropertyName("edit_type")] int EditType,
        [property: JsonPropertyName("body")] string Body);

    /// <summary>
    /// Keyed on the same string message_id as MessageEditRequest, but it also carries a numeric Id
    /// of its own. SendTalkType is a string, matching the other send records.
    /// </summary>
    public sealed record MessageEdit(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("message_id")] string MessageId,
        [property: JsonPropertyName("from_id")] long FromId,
        [property: JsonPropertyName("to_id")] long ToId,
        [property: JsonPropertyName("send_talk_type")] string SendTalkType,
        [property: JsonPropertyName("edit_type")] int EditType,
        [property: JsonPropertyName("body")] string Body,
        [property: JsonPropertyName("created_at")] string CreatedAt,
        [property: JsonPropertyName("updated_at")] string UpdatedAt);

    /// <summary>
    /// MentionedUids defaults to null, which is distinct from an empty list. Callers that test for
    /// mentions must handle both cases.
    /// </summary>
    public sealed record TextBody(
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("mentioned_uids")] IReadOnlyList<long>? MentionedUids = null);

    /// <summary>
    /// Counterpart of the file fields in MessageExtra. Here FileId is a non-nullable long, so a
    /// missing file_id key deserializes as 0 rather than failing. FileUrl defaults to null when the
    /// key is absent.
    /// </summary>
    public sealed record FileBody(
        [property: JsonPropertyName("file_id")] long FileId,
        [property: JsonPropertyName("file_name")] string FileName,
        [property: JsonPropertyName("original_file_name")] string OriginalFileName,
        [property: JsonPropertyName("file_size")] string FileSize,
        [property: JsonPropertyName("file_type")] int FileType,
        [property: JsonPropertyName("file_ext")] string FileExt,
        [property: JsonPropertyName("file_url")] string? FileUrl = null);

    /// <summary>
    /// Width and Height arrive as strings, not numbers, so any layout math has to parse them first.
    /// ImageUrl and OriginalImageUrlOriginal are separate URLs, and both are required by the type.
    /// </summary>
    public sealed record ImageBody(
        [property: JsonPropertyName("image_id")] long ImageId,
        [property: JsonPropertyName("width")] string Width,
        [property: JsonPropertyName("height")] string Height,
        [property: JsonPropertyName("image_url")] string ImageUrl,
        [property: JsonPropertyName("original_img_url_original")] string OriginalImageUrlOriginal);

    /// <summary>
    /// TalkType is an int here, while the send records carry their talk type as a string under
    /// send_talk_type. Converting between the two forms is up to the caller.
    /// </summary>
    public sealed record TalkSessionActionRequest(
        [property: JsonPropertyName("talk_type")] int TalkType,
        [property: JsonPropertyName("receiver_id")] long ReceiverId);

    /// <summary>
    /// All filters are nullable, so a caller can leave any of them out. Omitting Limit sends 50.
    /// </summary>
    public sealed record MessageRecordsRequest(
        [property: JsonPropertyName("message_type")] string? MessageType,
        [property: JsonPropertyName("talk_type")] int? TalkType,
        [property: JsonPropertyName("receiver_id")] long? ReceiverId,
        [property: JsonPropertyName("limit")] int Limit = 50);

    /// <summary>
    /// Omitting Limit sends 100, twice the default page size of MessageRecordsRequest.
    /// </summary>
    public sealed record MessageSearchRequest(
        [property: JsonPropertyName("keyword")] string Keyword,
        [property: JsonPropertyName("limit")] int Limit = 100);

    /// <summary>
    /// Page is returned by the server alongside one page of records. Nothing in this record
    /// computes the next page.
    /// </summary>
    public sealed record MessageRecordsResponse(
        [property: JsonPropertyName("page")] int Page,
        [property: JsonPropertyName("records")] IReadOnlyList<MessageRecord> Records);

    /// <summary>
    /// One history entry. UserInfo, Extra, Quote, SendNickname and SendAvatar have defaults, so
    /// these keys may be missing from the response. The non-nullable bools and numbers fall back to
    /// false or 0 when their keys are absent. SendExtra and Quote stay as raw JSON. Extra is typed
    /// as MessageExtra, whose populated members depend on MessageType.
    /// </summary>
    public sealed record MessageRecord(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("msg_id")] string MsgId,
        [property: JsonPropertyName("sequence")] long Sequence,
        [property: JsonPropertyName("message_type")] string MessageType,
        [property: JsonPropertyName("from_id")] long FromId,
        [property: JsonPropertyName("to_type")] int ToType,
        [property: JsonPropertyName("to_id")] long ToId,
        [property: JsonPropertyName("datetime")] string Datetime,
        [property: JsonPropertyName("quote_id")] string? QuoteId,
        [property: JsonPropertyName("forwrad_count")] int? ForwardCount,
        [property: JsonPropertyName("send_extra")] JsonElement? SendExtra,
        [property: JsonPropertyName("edit_time")] string? EditTime,
        [property: JsonPropertyName("is_revoke")] bool IsRevoke,
        [property: JsonPropertyName("is_mark")] bool IsMark,
        [property: JsonPropertyName("user_info")] UserInfo? UserInfo = null,
        [property: JsonPropertyName("extra")] MessageExtra? Extra = null,
        [property: JsonPropertyName("quote")] JsonElement? Quote = null,
        [property: JsonPropertyName("send_nickname")] string? SendNickname = null,
        [property: JsonPropertyName("send_avatar")] string? SendAvatar = null);

    /// <summary>
    /// Flattened union of every message kind's extra data: text with mentions, file, image,
    /// forwarded records, mixed items, member lists, notices and voice call lists. Every member is
    /// nullable, so each kind fills only its own subset and leaves the rest null. A reader must
    /// choose fields by the record's MessageType or by Type, not by which members are non-null.
    /// </summary>
    public sealed record MessageExtra(
        [property: JsonPropertyName("type")] string? Type,
        [property: JsonPropertyName("origin_type")] string? OriginType,
        [property: JsonPropertyName("origin_id")] long? OriginId,
        [property: JsonPropertyName("folded")] int? Folded,
        [property: JsonPropertyName("notice")] string? Notice,
        [property: JsonPropertyName("kind")] int? Kind,
        [property: JsonPropertyName("target_id")] long? TargetId,
        [property: JsonPropertyName("user_ids")] IReadOnlyList<long>? UserIds,
        [property: JsonPropertyName("list")] IReadOnlyList<VoiceCall>? List,
        [property: JsonPropertyName("version")] int? Version,
        [property: JsonPropertyName("text")] string? Text,
        [property: JsonPropertyName("mentioned_uids")] IReadOnlyList<long>? MentionedUids,
        [property: JsonPropertyName("forward_mode")] int? ForwardMode,
        [property: JsonPropertyName("member")] IReadOnlyList<ExtraMember>? Member,
        [property: JsonPropertyName("records")] IReadOnlyList<ExtraForwardRecord>? Records,
        [property: JsonPropertyName("items")] IReadOnlyList<ExtraMixedItem>? Items,
        [property: JsonPropertyName("file_id")] long? FileId,
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("original_file_name")] string? OriginalFileName,
        [property: JsonPropertyName("file_size")] string? FileSize,
        [property: JsonPropertyName("file_type")] int? FileType,
        [property: JsonPropertyName("file_ext")] string? FileExt,
        [property: JsonPropertyName("file_url")] string? FileUrl,
        [property: JsonPropertyName("image_id")] long? ImageId,
        [property: JsonPropertyName("width")] string? Width,
        [property: JsonPropertyName("height")] string? Height,
        [property: JsonPropertyName("image_url")] string? ImageUrl,
        [property: JsonPropertyName("original_img_url_original")] string? OriginalImageUrlOriginal);

    /// <summary>
    /// A history entry shaped for voice conversations. It adds customer, service and primary
    /// customer ids, and uses send_time where MessageRecord uses datetime. Extra stays as raw JSON.
    /// </summary>
    public sealed record VoiceInput(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("msg_id")] string MsgId,
        [property: JsonPropertyName("sequence")] long Sequence,
        [property: JsonPropertyName("message_type")] string MessageType,
        [property: JsonPropertyName("send_talk_type")] string SendTalkType,
        [property: JsonPropertyName("from_id")] long FromId,
        [property: JsonPropertyName("to_type")] int ToType,
        [property: JsonPropertyName("to_id")] long ToId,
        [property: JsonPropertyName("send_time")] string SendTime,
        [property: JsonPropertyName("customer_id")] long CustomerId,
        [property: JsonPropertyName("service_id")] long ServiceId,
        [property: JsonPropertyName("primary_customer_id")] long PrimaryCustomerId,
        [property: JsonPropertyName("is_revoke")] bool IsRevoke,
        [property: JsonPropertyName("is_mark")] bool IsMark,
        [property: JsonPropertyName("extra")] JsonElement? Extra);

    /// <summary>
    /// Snapshot of voice state. It bundles the presence flag, profile, the current call, prior
    /// records, connection details for the bridge and a list of event names. Every member except
    /// Online is nullable, so an idle state may carry only Online.
    /// </summary>
    public sealed record VoiceState(
        [property: JsonPropertyName("online")] bool Online,
        [property: JsonPropertyName("profile")] UserInfo? Profile,
        [property: JsonPropertyName("call")] VoiceCall? Call,
        [property: JsonPropertyName("existing_records")] IReadOnlyList<VoiceInput>? ExistingRecords,
        [property: JsonPropertyName("bridge")] VoiceBridge? Bridge,
        [property: JsonPropertyName("events")] IReadOnlyList<string>? Events);

    /// <summary>
    /// Every member is nullable because the same shape appears both as a full call and inside
    /// MessageExtra.List, where the server may send only a few keys. The three user id lists track
    /// responses, approvals and rejections separately, so one user id can appear in more than one
    /// list.
    /// </summary>
    public sealed record VoiceCall(
        [property: JsonPropertyName("id")] long? Id,
        [property: JsonPropertyName("call_id")] string? CallId,
        [property: JsonPropertyName("team_id")] string? TeamId,
        [property: JsonPropertyName("team_name")] string? TeamName,
        [property: JsonPropertyName("created_by")] long? CreatedBy,
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("target_user_ids")] IReadOnlyList<long>? TargetUserIds,
        [property: JsonPropertyName("sent_relays")] IReadOnlyList<long>? SentRelays,
        [property: JsonPropertyName("max_participants")] int? MaxParticipants,
        [property: JsonPropertyName("is_initiator")] bool? IsInitiator,
        [property: JsonPropertyName("urls")] IReadOnlyList<string>? Urls,
        [property: JsonPropertyName("expired_at")] string? ExpiredAt,
        [property: JsonPropertyName("response_user_ids")] IReadOnlyList<long>? ResponseUserIds,
        [property: JsonPropertyName("approved_user_ids")] IReadOnlyList<long>? ApprovedUserIds,
        [property: JsonPropertyName("rejected_user_ids")] IReadOnlyList<long>? RejectedUserIds,
        [property: JsonPropertyName("canceled_at")] string? CanceledAt,
        [property: JsonPropertyName("canceled_by")] long? CanceledBy,
        [property: JsonPropertyName("last_request_at")] string? LastRequestAt);

    public sealed record VoiceHistory(
        [property: JsonPropertyName("page")] int Page,
        [property: JsonPropertyName("records")] IReadOnlyList<VoiceInput> Records);

    /// <summary>
    /// Connection details for joining a call room. All members are required, and ExpiredAt is kept
    /// as a string. NeedRecording tells the client whether recording is expected.
    /// </summary>
    public sealed record VoiceCredentials(
        [property: JsonPropertyName("call_id")] string CallId,
        [property: JsonPropertyName("team_id")] string TeamId,
        [property: JsonPropertyName("agent_type")] string AgentType,
        [property: JsonPropertyName("lk_url")] string LkUrl,
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("room_name")] string RoomName,
        [property: JsonPropertyName("expired_at")] string ExpiredAt,
        [property: JsonPropertyName("need_recording")] bool NeedRecording);

    /// <summary>
    /// Shares lk_url, token and room_name with VoiceCredentials. It adds a participant name and a
    /// dialect hint, and drops the call and team ids.
    /// </summary>
    public sealed record VoiceBridge(
        [property: JsonPropertyName("lk_url")] string LkUrl,
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("room_name")] string RoomName,
        [property: JsonPropertyName("participant_name")] string ParticipantName,
        [property: JsonPropertyName("dialect_hint")] string DialectHint);

    public sealed record UserIdRequest([property: JsonPropertyName("user_id")] long UserId);

    /// <summary>
    /// Only UserId is required. Every other profile field may be null. Gender is an int code, and
    /// GroupCount is nullable, not zero, when unknown.
    /// </summary>
    public sealed record ContactDetailResponse(
        [property: JsonPropertyName("user_id")] long UserId,
        [property: JsonPropertyName("nickname")] string? Nickname,
        [property: JsonPropertyName("avatar_url")] string? AvatarUrl,
        [property: JsonPropertyName("gender")] int? Gender,
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("signature")] string? Signature,
        [property: JsonPropertyName("remark")] string? Remark,
        [property: JsonPropertyName("created_at")] string? CreatedAt,
        [property: JsonPropertyName("group_count")] int? GroupCount);

    public sealed record ContactRemarkRequest(
        [property: JsonPropertyName("user_id")] long UserId,
        [property: JsonPropertyName("remark")] string Remark);

    /// <summary>
    /// IsOnline is an int, not a bool, so callers compare it against a value rather than testing
    /// truthiness.
    /// </summary>
    public sealed record OnlineStatusResponse(
        [property: JsonPropertyName("user_id")] long UserId,
        [property: JsonPropertyName("is_online")] int IsOnline,
        [property: JsonPropertyName("platform")] string? Platform,
        [property: JsonPropertyName("last_active")] string? LastActive);

    public sealed record GroupIdRequest([property: JsonPropertyName("group_id")] long GroupId);

    /// <summary>
    /// The JSON key leader maps to LeaderId. The flags are ints, not bools. TempConversation and
    /// AllowMemberSendFile are non-nullable, so a missing key reads as 0, while the other flags
    /// become null.
    /// </summary>
    public sealed record GroupDetailResponse(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("group_id")] long GroupId,
        [property: JsonPropertyName("group_name")] string GroupName,
        [property: JsonPropertyName("group_avatar")] string? GroupAvatar,
        [property: JsonPropertyName("group_profile")] string? GroupProfile,
        [property: JsonPropertyName("leader")] long? LeaderId,
        [property: JsonPropertyName("is_manager")] int? IsManager,
        [property: JsonPropertyName("is_disturb")] int? IsDisturb,
        [property: JsonPropertyName("is_silent")] int? IsSilent,
        [property: JsonPropertyName("is_allow_member_temp_conversation")] int TempConversation,
        [property: JsonPropertyName("is_allow_member_send_file")] int AllowMemberSendFile,
        [property: JsonPropertyName("notice")] GroupNoticeInfo? Notice);

    public sealed record GroupMemberListResponse(
        [property: JsonPropertyName("count")] int Count,
        [property: JsonPropertyName("items")] IReadOnlyList<GroupMemberItem> Items);

    /// <summary>
    /// MemberIds is required. Avatar and Profile are also required strings, so callers pass empty
    /// strings rather than null when there is nothing to send.
    /// </summary>
    public sealed record GroupCreateRequest(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("avatar")] string Avatar,
        [property: JsonPropertyName("profile")] string Profile,
        [property: JsonPropertyName("member_ids")] IReadOnlyList<long> MemberIds);

    public sealed record GroupCreateResponse([property: JsonPropertyName("id")] long Id);

    public sealed record SendImageRequest(
        [property: JsonPropertyName("client_msg_no")] string? ClientMsgNo,
        [property: JsonPropertyName("send_talk_type")] string SendTalkType,
        [property: JsonPropertyName("receiver_id")] long ReceiverId,
        [property: JsonPropertyName("image_id")] string ImageId);

    public sealed record UploadImageResponse(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("extra_image_url")] string ExtraImageUrl);

    /// <summary>
    /// Opens an upload by sending a content hash, the extension and the size in bytes as a long, so
    /// files larger than int range fit.
    /// </summary>
    public sealed record UploadInitRequest(
        [property: JsonPropertyName("hash")] string Hash,
        [property: JsonPropertyName("ext")] string Ext,
        [property: JsonPropertyName("size")] long Size);

    /// <summary>
    /// The server decides whether the upload is chunked, via IsChunkUpload, and the chunking
    /// figures. The client reads ChunkSize, LastChunkSize and ChunkNum and does not derive them
    /// here. DrivePath and Disk are nullable here but required in UploadPartResponse.
    /// </summary>
    public sealed record UploadInitResponse(
        [property: JsonPropertyName("is_chunk_upload")] int IsChunkUpload,
        [property: JsonPropertyName("upload_id")] string UploadId,
        [property: JsonPropertyName("chunk_size")] int ChunkSize,
        [property: JsonPropertyName("last_chunk_size")] int LastChunkSize,
        [property: JsonPropertyName("chunk_num")] int ChunkNum,
        [property: JsonPropertyName("drive_path")] string? DrivePath,
        [property: JsonPropertyName("disk")] string? Disk);

    public sealed record UploadPartResponse(
        [property: JsonPropertyName("drive_path")] string DrivePath,
        [property: JsonPropertyName("disk")] string Disk);

    /// <summary>
    /// FileId is an int here, while FileBody and MessageExtra carry file_id as a long. Passing one
    /// into the other therefore needs an explicit narrowing conversion.
    /// </summary>
    public sealed record FileDownloadLinkRequest(
        [property: JsonPropertyName("file_id")] int FileId,
        [property: JsonPropertyName("client_msg_no")] string ClientMsgNo);

    public sealed record FileDownloadLinkResponse(
        [property: JsonPropertyName("download_url")] string? DownloadUrl);
}
