/*
 * Declares the source-generated System.Text.Json context that holds serialization metadata for the
 * app's REST requests and responses, WebSocket frames and payloads, and the locally stored session
 * and settings data. At build time the JSON source generator completes this partial class with a
 * JsonTypeInfo property for each listed type, reached through the generated ApiJson.Default
 * instance. Callers pass that type info to JsonSerializer instead of relying on runtime
 * reflection. Every listed type shares the one options set declared on the class, so HTTP bodies,
 * socket frames and stored files follow the same naming and number rules.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace VelbeTor.Desktop.Models
{
    // Property names are converted to lower snake case in both directions, so a property UserId is
    // written and matched as "user_id"; with case-insensitive matching, "USER_ID" in input also
    // binds. AllowReadingFromString lets a numeric property accept a quoted value such as "42" as
    // 42, while output still emits a bare number. A root type passed to JsonSerializer through
    // this context needs its own JsonSerializable line, and types reached through its properties
    // are generated along with it. JsonElement is listed so untyped fragments can go through the
    // same context.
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
    public sealed partial class ApiJson : JsonSerializerContext
    {
    }
}
