/*
 * Request and response shapes for the chat service's JSON calls: sending text, files and images,
 * deleting, revoking and editing messages, starting an upload, and reading or changing contacts,
 * friend applications and groups. Every member is init-only, so an object is filled once at
 * creation and not changed afterwards. Non-nullable strings start as "" and lists as empty lists,
 * so a missing key reads as empty rather than null. Nullable members mark values that may be left
 * unset or come back absent. Flags are ints, not bools, and several sizes travel as strings.
 */
namespace VelbeTor.Desktop.Models;

public sealed class SendTextRequest
{
    public int talk_type { get; init; }
    public int receiver_id { get; init; }
    public string text { get; init; } = "";
    /// <summary>
    /// Optional, and left null when nothing is quoted. MessageQuote carries only the quoted
    /// message's int id.
    /// </summary>
    public MessageQuote? quote { get; init; }
    public string? client_msg_id { get; init; }
}

public sealed class MessageQuote
{
    public int id { get; init; }
}

public sealed class SendFileRequest
{
    public int talk_type { get; init; }
    public int receiver_id { get; init; }
    public string name { get; init; } = "";
    /// <summary>
    /// Size travels as a JSON string. A bare number here fails to read.
    /// </summary>
    public string size { get; init; } = "";
    public string? ext { get; init; }
    public string path { get; init; } = "";
    /// <summary>
    /// An int code, not a bool.
    /// </summary>
    public int upload_mode { get; init; }
    public string? client_msg_id { get; init; }
    public string? description { get; init; }
    /// <summary>
    /// The nullable members from here down are optional. Leaving one null leaves that value unset
    /// in the request.
    /// </summary>
    public int? duration { get; init; }
    public int? file_type { get; init; }
    public int? width { get; init; }
    public int? height { get; init; }
    public int? is_file { get; init; }
}

public sealed class MessageDeleteRequest
{
    public int talk_type { get; init; }
    public int receiver_id { get; init; }
    /// <summary>
    /// The message id is a string here, while MessageQuote.id and MessageEditRequest.id are ints.
    /// </summary>
    public string msg_id { get; init; } = "";
}

public sealed class UploadInitRequest
{
    public string name { get; init; } = "";
    public string extension { get; init; } = "";
    /// <summary>
    /// A string, like SendFileRequest.size, not a number.
    /// </summary>
    public string size { get; init; } = "";
}

public sealed class UploadInitResponse
{
    /// <summary>
    /// An int flag rather than a bool.
    /// </summary>
    public int is_force_multipart { get; init; }
    public int chunk_size { get; init; }
    /// <summary>
    /// Starts as an empty list, so a response without this key still gives a list to loop over. An
    /// explicit JSON null still leaves it null.
    /// </summary>
    public List<int> parts { get; init; } = [];
}

public sealed class UploadPartResponse
{
    public string path { get; init; } = "";
    /// <summary>
    /// Comes back as a string, so it can be passed to SendFileRequest.size without conversion.
    /// </summary>
    public string size { get; init; } = "";
    public string original_name { get; init; } = "";
}

public sealed class UserIdRequest
{
    public int user_id { get; init; }
}

public sealed class ContactDetailResponse
{
    public int id { get; init; }
    public int user_id { get; init; }
    public int status { get; init; }
    public string nickname { get; init; } = "";
    public string? avatar { get; init; }
    public string? remark { get; init; }
    public string? firstLetter { get; init; }
    public string? signature { get; init; }
    public int is_online { get; init; }
    public int is_robot { get; init; }
    public int chatting { get; init; }
}

public sealed class ContactRemarkRequest
{
    public int uid { get; init; }
    public string remark { get; init; } = "";
}

public sealed class OnlineStatusResponse
{
    /// <summary>
    /// Both ids are nullable, so a missing key reads as null instead of 0.
    /// </summary>
    public int? id { get; init; }
    public int? user_id { get; init; }
    public int status { get; init; }
    /// <summary>
    /// The nested user object may be absent, in which case it stays null.
    /// </summary>
    public OnlineStatusUser? user { get; init; }
}

public sealed class GroupIdRequest
{
    public int group_id { get; init; }
}

public sealed class GroupDetailResponse
{
    public int id { get; init; }
    public int user_id { get; init; }
    public int owner_id { get; init; }
    public int type { get; init; }
    public int status { get; init; }
    public string name { get; init; } = "";
    public string? avatar { get; init; }
    public string? profile { get; init; }
    public string? announcement { get; init; }
    public int member_num { get; init; }
    /// <summary>
    /// An int count, while updated_at below is text, so the two cannot be compared without parsing.
    /// </summary>
    public int created_at { get; init; }
    public string? updated_at { get; init; }
}

public sealed class GroupCreateRequest
{
    /// <summary>
    /// Holds JSON array text written as one quoted string, such as "[3,7]", not as an array. The
    /// default is the text of an empty array.
    /// </summary>
    public string ids { get; init; } = "[]";
    public string name { get; init; } = "";
}

public sealed class GroupCreateResponse
{
    public int id { get; init; }
}

public sealed class SendImageRequest
{
    public int talk_type { get; init; }
    public int receiver_id { get; init; }
    public string url { get; init; } = "";
    public int width { get; init; }
    public int height { get; init; }
}

public sealed class MessageRevokeRequest
{
    public int talk_type { get; init; }
    public int receiver_id { get; init; }
    public string msg_id { get; init; } = "";
    public int? is_auto { get; init; }
}

public sealed class MessageEditRequest
{
    /// <summary>
    /// A string here, while TalkSessionActionRequest and MessageRecordsRequest take session_id as
    /// an int.
    /// </summary>
    public string session_id { get; init; } = "";
    public int id { get; init; }
    public string msg { get; init; } = "";
}

public sealed class MessageEdit
{
    public int user_id { get; init; }
    public string? user_nickname { get; init; }
    public int message_id { get; init; }
    public int num { get; init; }
    /// <summary>
    /// Kept as long. Int fields such as GroupDetailResponse.created_at fail on values above
    /// 2,147,483,647.
    /// </summary>
    public long updated_at { get; init; }
}

public sealed class UploadImageResponse
{
    /// <summary>
    /// domain and url are nullable, while path always has at least an empty string.
    /// </summary>
    public string? domain { get; init; }
    public string path { get; init; } = "";
    public string size { get; init; } = "";
    public string original_name { get; init; } = "";
    public string? url { get; init; }
}

public sealed class ChatImageRequest
{
    public string path { get; init; } = "";
}

public sealed class ContactListResponse
{
    public List<ContactItem> lists { get; init; } = [];
}

public sealed class ContactSearchRequest
{
    /// <summary>
    /// Searching goes by this mobile value. It defaults to "", so an unset search sends an empty
    /// string.
    /// </summary>
    public string mobile { get; init; } = "";
    /// <summary>
    /// With nothing set, a search asks for the first page of 50 results.
    /// </summary>
    public int page { get; init; } = 1;
    public int limit { get; init; } = 50;
}

public sealed class ContactSearchResponse
{
    public List<ContactItem> lists { get; init; } = [];
    /// <summary>
    /// page and limit have no initializers here, so an absent key reads as 0.
    /// </summary>
    public int total { get; init; }
    public int page { get; init; }
    public int limit { get; init; }
}

public sealed class ContactApplyCreateRequest
{
    public int user_id { get; init; }
    public int friend_id { get; init; }
    public string remark { get; init; } = "";
    /// <summary>
    /// introduce is optional, while remark always has at least an empty string.
    /// </summary>
    public string? introduce { get; init; }
}

public sealed class ContactApplyListResponse
{
    public List<ContactApplyItem> lists { get; init; } = [];
}

public sealed class ContactApplyActionRequest
{
    public int user_id { get; init; }
    public int friend_id { get; init; }
}

public sealed class UnreadNumResponse
{
    /// <summary>
    /// Maps to the unread_num key.
    /// </summary>
    public int UnreadNum { get; init; }
}

public sealed class GroupListResponse
{
    /// <summary>
    /// Groups come back as ContactItem records, the same type used for contacts.
    /// </summary>
    public List<ContactItem> lists { get; init; } = [];
}
