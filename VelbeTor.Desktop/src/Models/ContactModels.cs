/*
 * Declares immutable JSON request and response records for contact and group lookups. Attributes
 * map each property to a snake_case key, while a record without attributes relies on whatever
 * naming the serializer options apply.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

// ============ 通用 ============

public sealed record UserIdRequest(
    [property: JsonPropertyName("user_id")] int UserId);

/// <summary>
/// The user id is read from the "id" key, not "user_id" as in UserIdRequest. Remark and NameCard
/// are nullable, so a contact with neither set deserializes with nulls instead of failing.
/// </summary>
public sealed record ContactDetailResponse(
    [property: JsonPropertyName("id")] int UserId,
    [property: JsonPropertyName("remark")] string? Remark,
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("avatar")] string Avatar,
    [property: JsonPropertyName("gender")] int Gender,
    [property: JsonPropertyName("motto")] string Motto,
    [property: JsonPropertyName("name_card")] string? NameCard);

public sealed record ContactRemarkRequest(
    [property: JsonPropertyName("friend_id")] int FriendId,
    [property: JsonPropertyName("remark")] string Remark);

/// <summary>WS online.status 事件的 Data 结构。</summary>
public sealed record OnlineStatusResponse(
    bool Online,
    int? Platform);

// ============ 群聊 ============

public sealed record GroupIdRequest(
    [property: JsonPropertyName("group_id")] int GroupId);

/// <summary>
/// Name and avatar are nullable here, unlike in GroupCreateResponse, so callers must handle a group
/// that comes back without them.
/// </summary>
public sealed record GroupDetailResponse(
    [property: JsonPropertyName("group_id")] int GroupId,
    [property: JsonPropertyName("group_name")] string? GroupName,
    [property: JsonPropertyName("group_avatar")] string? GroupAvatar,
    [property: JsonPropertyName("owner_id")] int OwnerId);

/// <summary>群成员列表响应。Lumen-H 返回原始 JSON 数组，这里用 JsonElement 解析。</summary>
public sealed record GroupMemberListResponse();

/// <summary>建群响应（Lumen-H 未实现此端点，保留结构体待后端支持）。</summary>
public sealed record GroupCreateRequest(
    [property: JsonPropertyName("group_name")] string GroupName,
    [property: JsonPropertyName("member_ids")] int[] MemberIds);

public sealed record GroupCreateResponse(
    [property: JsonPropertyName("group_id")] int GroupId,
    [property: JsonPropertyName("group_name")] string GroupName,
    [property: JsonPropertyName("group_avatar")] string GroupAvatar);
