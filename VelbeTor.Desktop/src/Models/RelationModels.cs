/*
 * Holds the request and response records for finding contacts by mobile number, sending friend
 * applications and acting on them.
 */
using System.Text.Json.Serialization;

namespace VelbeTor.Desktop.Models;

// ============ 联系人 ============

public sealed record ContactListResponse();

public sealed record ContactSearchRequest(
    [property: JsonPropertyName("mobile")] string Mobile);

/// <summary>
/// Uses the same "id", nickname, avatar, gender and motto keys as ContactDetailResponse, but
/// carries no remark or name card.
/// </summary>
public sealed record ContactSearchResponse(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("nickname")] string Nickname,
    [property: JsonPropertyName("avatar")] string Avatar,
    [property: JsonPropertyName("gender")] int Gender,
    [property: JsonPropertyName("motto")] string Motto);

/// <summary>
/// Remark is nullable, so an application can be sent without a note.
/// </summary>
public sealed record ContactApplyCreateRequest(
    [property: JsonPropertyName("friend_id")] int FriendId,
    [property: JsonPropertyName("remark")] string? Remark);

public sealed record ContactApplyListResponse();

public sealed record ContactApplyActionRequest(
    [property: JsonPropertyName("apply_id")] int ApplyId,
    [property: JsonPropertyName("remark")] string? Remark);

// ============ 群聊 ============

public sealed record GroupListResponse();
