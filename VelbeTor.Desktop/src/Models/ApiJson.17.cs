/*
 * Declares a System.Text.Json source-generated serializer context whose attribute list names the
 * request and response models, WebSocket frame and payload types, and the locally stored session
 * and settings types. At build time the source generator fills in this partial class with a
 * Default instance and JsonTypeInfo metadata for each listed type and the types it references, so
 * serializing through this context needs no runtime reflection. The generation options set one
 * shared JSON convention for every type handled by this context.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace VelbeTor.Desktop.Models;

// A type serialized through this context must be listed here or be reachable from a listed type,
// or the context has no metadata for it. The snake_case_lower policy maps a property named UserId
// to the JSON key user_id. Case-insensitive matching lets a key such as USER_ID bind to that same
// property on read. AllowReadingFromString lets a quoted value like "42" deserialize into a
// numeric property, while numbers are still written unquoted. JsonElement is registered so that
// fields of varying shape can be read without a fixed model.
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
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    PropertyNameCaseInsensitive = true,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
public sealed partial class ApiJson : JsonSerializerContext
{
}
