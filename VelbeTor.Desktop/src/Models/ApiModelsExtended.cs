/*
 * Adds more request bodies as positional records, each member tied to an explicit JSON key so the
 * naming policy does not alter it. None of these records declares a private parameterless
 * constructor, so every instance comes from its primary constructor with all members supplied.
 * They cover device, log and SQL queries; registration and password reset; QR-code login; red
 * envelopes; screen sharing; message forwarding; and voice authorization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

/// <summary>
/// RecordIds is a non-nullable list, sent together with a numeric Source.
/// </summary>
public sealed record BrowsingLogReportRequest(
    [property: JsonPropertyName("record_ids")] List<int> RecordIds,
    [property: JsonPropertyName("source")] int Source);
/// <summary>
/// Targets one device id and a list of user ids in the same request.
/// </summary>
public sealed record CastCallRequest(
    [property: JsonPropertyName("device_id")] int DeviceId,
    [property: JsonPropertyName("user_ids")] List<int> UserIds);
/// <summary>
/// IsLock is an int flag rather than a bool. Index picks the entry and Value carries its text.
/// </summary>
public sealed record DeviceLockRequest(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("is_lock")] int IsLock);
/// <summary>
/// Carries SQL text and a separate list of string parameters. A null Params is written as "params":
/// null.
/// </summary>
public sealed record DeviceSqlQueryRequest(
    [property: JsonPropertyName("sql")] string Sql,
    [property: JsonPropertyName("params")] List<string>? Params);
/// <summary>
/// Translucent is sent as an int alongside the captcha answer and token.
/// </summary>
public sealed record EmptyExternalCaptchaRequest(
    [property: JsonPropertyName("captcha")] string Captcha,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("translucent")] int Translucent);
public sealed record ExternalLoginRequest(
    [property: JsonPropertyName("account")] string Account,
    [property: JsonPropertyName("password")] string Password);
public sealed record GroupReloadInfoRequest(
    [property: JsonPropertyName("group_id")] int GroupId);
/// <summary>
/// Has the same keys as UploadInitRequest but in a different order and with no defaults. Output
/// follows declaration order, so "drive" comes first and "split_size" last.
/// </summary>
public sealed record ImageUploadRequest(
    [property: JsonPropertyName("drive")] int Drive,
    [property: JsonPropertyName("upload_type")] int UploadType,
    [property: JsonPropertyName("file_ext")] string FileExt,
    [property: JsonPropertyName("file_name")] string FileName,
    [property: JsonPropertyName("file_size")] long FileSize,
    [property: JsonPropertyName("hash_info")] bool HashInfo,
    [property: JsonPropertyName("part_no")] int PartNo,
    [property: JsonPropertyName("split_size")] long SplitSize);
/// <summary>
/// Model may be null, which is written as "model": null. Page and PageSize are plain ints.
/// </summary>
public sealed record IndexListRequest(
    [property: JsonPropertyName("model")] string? Model,
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("page_size")] int PageSize);
/// <summary>
/// Dictionary keys in PageParams are not renamed by the property naming policy, so
/// {"page":1,"page_size":20} is written exactly as built. Level may be null.
/// </summary>
public sealed record IotLogListRequest(
    [property: JsonPropertyName("device_id")] int DeviceId,
    [property: JsonPropertyName("level")] List<string>? Level,
    [property: JsonPropertyName("page_params")] Dictionary<string, int> PageParams);
/// <summary>
/// Identifies the member by user id and also carries both receiver_id and group_id.
/// </summary>
public sealed record MemberRemarkChangeRequest(
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("remark")] string Remark,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("group_id")] int GroupId);
public sealed record MemberRemarkQueryRequest(
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("group_id")] int GroupId);
/// <summary>
/// Items is a list of loosely typed dictionaries, whereas MessageForwardRequest below takes a
/// single dictionary. Every key and value shape is left to the caller.
/// </summary>
public sealed record MessageForwardBatchRequest(
    [property: JsonPropertyName("items")] List<Dictionary<string, object?>> Items,
    [property: JsonPropertyName("type")] int Type,
    [property: JsonPropertyName("quote")] Dictionary<string, object?> Quote);
public sealed record MessageForwardRequest(
    [property: JsonPropertyName("items")] Dictionary<string, object?> Items,
    [property: JsonPropertyName("type")] int Type,
    [property: JsonPropertyName("quote")] Dictionary<string, object?> Quote);
public sealed record MomentDetailRequest(
    [property: JsonPropertyName("moment_id")] int MomentId);
/// <summary>
/// Sends the new password twice with the SMS code. This record does not compare the two values.
/// </summary>
public sealed record PasswordResetSubmitRequest(
    [property: JsonPropertyName("mobile")] string Mobile,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("password_confirm")] string PasswordConfirm,
    [property: JsonPropertyName("sms_code")] string SmsCode);
public sealed record PasswordResetVerifyRequest(
    [property: JsonPropertyName("mobile")] string Mobile,
    [property: JsonPropertyName("sms_code")] string SmsCode);
/// <summary>
/// Sign and ConsumerId are required strings, while the three device descriptors may be null.
/// </summary>
public sealed record QrCodeLoginApproveRequest(
    [property: JsonPropertyName("consumer_id")] string ConsumerId,
    [property: JsonPropertyName("device_name")] string? DeviceName,
    [property: JsonPropertyName("device_os")] string? DeviceOs,
    [property: JsonPropertyName("device_type")] string? DeviceType,
    [property: JsonPropertyName("sign")] string Sign);
public sealed record QrCodeLoginRequestCreateRequest(
    [property: JsonPropertyName("device_name")] string? DeviceName,
    [property: JsonPropertyName("device_os")] string? DeviceOs,
    [property: JsonPropertyName("device_type")] string? DeviceType);
/// <summary>
/// Pairs a consumer id with a scene string, both required.
/// </summary>
public sealed record QrcodeLoginConsumeRequest(
    [property: JsonPropertyName("consumer_id")] string ConsumerId,
    [property: JsonPropertyName("scene")] string Scene);
public sealed record QrcodeLoginConsumerCreateRequest(
    [property: JsonPropertyName("scene")] string Scene);
public sealed record QrcodeLoginVerifyRequest(
    [property: JsonPropertyName("code_id")] string CodeId);
/// <summary>
/// Mode and ContactAck are ints sent with the name being queried.
/// </summary>
public sealed record QueryCategoryUserIdRequest(
    [property: JsonPropertyName("mode")] int Mode,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("contact_ack")] int ContactAck);
public sealed record RedEnvelopeClaimRequest(
    [property: JsonPropertyName("record_id")] int RecordId);
public sealed record RedEnvelopeDetailRequest(
    [property: JsonPropertyName("record_id")] int RecordId);
public sealed record RedEnvelopeHistoryRequest(
    [property: JsonPropertyName("page")] int Page,
    [property: JsonPropertyName("page_size")] int PageSize);
/// <summary>
/// Blessing is required text for the given record id.
/// </summary>
public sealed record RedEnvelopeUpdateRequest(
    [property: JsonPropertyName("record_id")] int RecordId,
    [property: JsonPropertyName("blessing")] string Blessing);
public sealed record RegisterAccountRequest(
    [property: JsonPropertyName("mobile")] string Mobile,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("sms_code")] string SmsCode);
/// <summary>
/// ScreenSize is optional, while the serial and mobile number are required.
/// </summary>
public sealed record RegisterDeviceRequest(
    [property: JsonPropertyName("screen_size")] string? ScreenSize,
    [property: JsonPropertyName("device_sn")] string DeviceSn,
    [property: JsonPropertyName("mobile")] string Mobile);
/// <summary>
/// Duration is a string here, not a number.
/// </summary>
public sealed record RenewalSubmitRequest(
    [property: JsonPropertyName("gift_name")] string GiftName,
    [property: JsonPropertyName("duration")] string Duration);
public sealed record ScreenDataRequest(
    [property: JsonPropertyName("device_id")] int DeviceId,
    [property: JsonPropertyName("screen_num")] int ScreenNum);
/// <summary>
/// Cancel and update address a desktop_id, invite sends a desktop_type instead, and reject names
/// only the sending user.
/// </summary>
public sealed record ScreenShareCancelRequest(
    [property: JsonPropertyName("to_user_id")] int ToUserId,
    [property: JsonPropertyName("desktop_id")] int DesktopId);
public sealed record ScreenShareInviteRequest(
    [property: JsonPropertyName("to_user_id")] int ToUserId,
    [property: JsonPropertyName("desktop_type")] int DesktopType);
public sealed record ScreenShareRejectRequest(
    [property: JsonPropertyName("from_user_id")] int FromUserId);
public sealed record ScreenShareUpdateRequest(
    [property: JsonPropertyName("to_user_id")] int ToUserId,
    [property: JsonPropertyName("desktop_id")] int DesktopId,
    [property: JsonPropertyName("status")] int Status);
public sealed record ScreenShareUpdateStatusRequest(
    [property: JsonPropertyName("status")] int Status);
public sealed record SearchByMemoryRequest(
    [property: JsonPropertyName("keyword")] string Keyword);
public sealed record SendSmsRequest(
    [property: JsonPropertyName("mobile")] string Mobile,
    [property: JsonPropertyName("session_id")] string SessionId,
    [property: JsonPropertyName("captcha")] string Captcha);
public sealed record ShowDetailRequest(
    [property: JsonPropertyName("device_id")] int DeviceId);
public sealed record SubmitPasswordSetRequest(
    [property: JsonPropertyName("mobile")] string Mobile,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("password_confirm")] string PasswordConfirm);
/// <summary>
/// Submits a list of ids under "submittal_ids"; an empty list is written as [].
/// </summary>
public sealed record SubmittalIdRequest(
    [property: JsonPropertyName("submittal_ids")] List<int> SubmittalIds);
public sealed record TalkListTopRequest(
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId);
/// <summary>
/// Reports an unread count for one talk-type/receiver pair.
/// </summary>
public sealed record UnreadNumReportRequest(
    [property: JsonPropertyName("talk_type")] int TalkType,
    [property: JsonPropertyName("receiver_id")] int ReceiverId,
    [property: JsonPropertyName("unread_num")] int UnreadNum);
/// <summary>
/// Timeout is a plain int sent with the user, role, room and nickname.
/// </summary>
public sealed record VoiceAuthRequest(
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("room_name")] string RoomName,
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("timeout")] int Timeout);
