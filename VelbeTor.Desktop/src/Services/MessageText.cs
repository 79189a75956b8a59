/*
 * Defines the numeric message type codes and turns stored message data into display text. Server
 * text arrives HTML-escaped, so Unescape decodes it once before quotes, previews and one-line text
 * are built. ParseQuote and ParseExtra return null or a shared empty extra instead of throwing on
 * bad JSON. Preview chooses between one-line message text, a system sentence built from owner and
 * member names, and a bracketed type label. The time helpers parse server timestamps, optionally
 * as UTC, and format them for lists and detail views, and FormatSize prints byte counts.
 */
using System.Net;
using System.Text.Json;
using VelbeTor.Desktop.Models;

namespace VelbeTor.Desktop.Services;

/// <summary>消息类型常量。</summary>
public static class MsgType
{
    public const int Text = 1;
    public const int Code = 2;
    public const int Image = 3;
    public const int Audio = 4;
    public const int Video = 5;
    public const int File = 6;
    public const int Location = 7;
    public const int Card = 8;
    public const int Forward = 9;
    public const int Login = 10;
    public const int Vote = 11;
    public const int Mixed = 12;
    public const int GroupNotice = 13;

    public const int SysText = 1000;
    public const int SysGroupCreate = 1101;
    public const int SysGroupMemberJoin = 1102;
    public const int SysGroupMemberQuit = 1103;
    public const int SysGroupMemberKicked = 1104;
    public const int SysGroupMessageRevoke = 1105;
    public const int SysGroupDismissed = 1106;
    public const int SysGroupMuted = 1107;
    public const int SysGroupCancelMuted = 1108;
    public const int SysGroupMemberMuted = 1109;
    public const int SysGroupMemberCancelMuted = 1110;
    public const int SysGroupNotice = 1111;
    public const int SysGroupTransfer = 1113;

    public const int E2E = 1200;

    /// <summary>
    /// Every code from 1000 up counts as system except E2E, including codes not listed here. For
    /// example, 1105 is true, 1200 is false and 13 is false.
    /// </summary>
    public static bool IsSystem(int type) => type >= SysText && type != MsgType.E2E;
}

/// <summary>消息解析与预览。</summary>
public static class MessageText
{
    /// <summary>
    /// The same instance is returned for every empty or broken input, so changing it would change
    /// all later empty results.
    /// </summary>
    private static readonly MessageExtra s_empty = new();

    /// <summary>服务端保存的是转义后内容（&lt;），需解码一次再显示、解析扩展或预览。</summary>
    public static string Unescape(string? text)
    {
        // Text without '&' is returned unchanged and skips decoding, and null becomes "".
        if (string.IsNullOrEmpty(text) || !text.Contains('&')) return text ?? "";
        return WebUtility.HtmlDecode(text);
    }

    /// <summary>解析引用 JSON。</summary>
    public static MessageQuote? ParseQuote(string? json)
    {
        // Blank strings and strings shorter than 10 characters are treated as no quote without
        // being parsed.
        if (string.IsNullOrWhiteSpace(json) || json.Length < 10) return null;
        try
        {
            var q = JsonSerializer.Deserialize(json, ApiJson.Default.MessageQuote);
            // A quote with no id is kept only when its State is "unavailable".
            if (q == null || (string.IsNullOrWhiteSpace(q.QuoteId) && q.State != "unavailable"))
                return null;
            q.Content = Unescape(q.Content);
            q.Nickname = Unescape(q.Nickname);
            return q;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>解析消息扩展字段；格式损坏时退化为空。</summary>
    public static MessageExtra ParseExtra(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return s_empty;
        try
        {
            return JsonSerializer.Deserialize(json, ApiJson.Default.MessageExtra) ?? s_empty;
        }
        catch (JsonException)
        {
            return s_empty;
        }
    }

    public static string TypeLabel(int type) => type switch
    {
        MsgType.Code => "[代码消息]",
        MsgType.Image => "[图片消息]",
        MsgType.Audio => "[语音消息]",
        MsgType.Video => "[视频消息]",
        MsgType.File => "[文件消息]",
        MsgType.Location => "[位置消息]",
        MsgType.Card => "[名片消息]",
        MsgType.Forward => "[转发消息]",
        MsgType.Login => "[登录消息]",
        MsgType.Vote => "[投票消息]",
        MsgType.Mixed => "[图文消息]",
        MsgType.GroupNotice => "[群公告]",
        MsgType.E2E => "[加密消息]",
        _ => "[未知消息]",
    };

    /// <summary>会话列表/搜索结果的预览文案。解码一次后做长度截断，避免长文本被折断成奇怪的实体。</summary>
    public static string Preview(int type, MessageExtra extra)
    {
        if (type == MsgType.Text) return OneLine(extra.Content);
        return MsgType.IsSystem(type) ? SystemText(type, extra) : TypeLabel(type);
    }

    public static string SystemText(int type, MessageExtra e)
    {
        // A missing owner name shows as the admin placeholder, and an empty member list joins to
        // "", which leaves a blank in sentences that name members.
        string Owner() => string.IsNullOrEmpty(e.OwnerName) ? "管理员" : e.OwnerName;
        string Members() => e.Members is { Count: > 0 }
            ? string.Join("、", e.Members.Select(m => m.Nickname))
            : "";
        // Unknown system codes fall back to the message content, or to a generic label when there
        // is none.
        return type switch
        {
            MsgType.SysText => e.Content ?? "",
            MsgType.SysGroupCreate => $"{Owner()} 创建了群聊" + (Members().Length > 0 ? "，邀请了 " + Members() : ""),
            MsgType.SysGroupMemberJoin => $"{Owner()} 邀请 {Members()} 加入了群聊",
            MsgType.SysGroupMemberQuit => $"{Owner()} 退出了群聊",
            MsgType.SysGroupMemberKicked => $"{Owner()} 将 {Members()} 移出了群聊",
            MsgType.SysGroupMessageRevoke => $"{Owner()} 撤回了一条成员消息",
            MsgType.SysGroupDismissed => $"{Owner()} 解散了群聊",
            MsgType.SysGroupMuted => $"{Owner()} 开启了全员禁言",
            MsgType.SysGroupCancelMuted => $"{Owner()} 解除了全员禁言",
            MsgType.SysGroupMemberMuted => $"{Owner()} 禁言了 {Members()}",
            MsgType.SysGroupMemberCancelMuted => $"{Owner()} 解除了 {Members()} 的禁言",
            MsgType.SysGroupNotice => $"{Owner()} 更新了群公告",
            MsgType.SysGroupTransfer => $"{(string.IsNullOrEmpty(e.OldOwnerName) ? Owner() : e.OldOwnerName)} 将群主转让给 {e.NewOwnerName}",
            _ => e.Content ?? "[系统消息]",
        };
    }

    public static string OneLine(string? text, int max = 80)
        => PlainOneLine(Unescape(text), max);

    public static string PlainOneLine(string? text, int max = 80)
    {
        if (string.IsNullOrEmpty(text)) return "";
        string line = text.ReplaceLineEndings(" ").Trim();
        // Line breaks become spaces before trimming. A 100-character line with max 80 becomes its
        // first 80 characters plus "…", 81 characters in total.
        return line.Length <= max ? line : string.Concat(line.AsSpan(0, max), "…");
    }

    public static string FormatSize(long bytes)
    {
        // Each unit is tried from small to large. For example, 1536 gives "1.5 KB" and 1048576
        // gives "1 MB", because the "0.#" format drops a trailing zero.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024:0.#} MB";
        return $"{bytes / 1024.0 / 1024 / 1024:0.##} GB";
    }

    private static bool TryReadServerTime(string value, bool timestampsUtc, out DateTime parsed)
    {
        // With AssumeUniversal, a timestamp without an offset is read as UTC and the result is
        // converted to local time. Without it, the timestamp is taken as written.
        const System.Globalization.DateTimeStyles utc =
            System.Globalization.DateTimeStyles.AssumeUniversal;
        return DateTime.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            timestampsUtc ? utc : System.Globalization.DateTimeStyles.None,
            out parsed);
    }

    internal static DateTime ReadServerTime(string value, bool timestampsUtc)
        => TryReadServerTime(value, timestampsUtc, out DateTime parsed) ? parsed : DateTime.Now;

    /// <summary>消息的完整时间文本；无法解析时为空。</summary>
    internal static string MessageDateTime(string value, bool timestampsUtc)
        => TryReadServerTime(value, timestampsUtc, out DateTime parsed)
            ? parsed.ToString("yyyy-MM-dd HH:mm:ss")
            : "";

    /// <summary>会话时间用本地日历比较，星期用固定字符表达，不依赖平台文化数据。</summary>
    public static string ShortTime(string serverTime, DateTime? now = null)
    {
        // Unlike the helpers above, this parse uses the current culture and never assumes UTC.
        // Failure gives "".
        if (!DateTime.TryParse(serverTime, out var sent)) return "";
        var reference = (now ?? DateTime.Now).Date;
        if (sent.Date == reference) return sent.ToString("HH:mm");
        // Only dates 1 to 6 days before today get a weekday, indexed by DayOfWeek with Sunday as
        // 0. Exactly 7 days ago and future dates fall through to a date.
        if (sent.Date < reference && reference - sent.Date < TimeSpan.FromDays(7))
            return "星期" + "日一二三四五六"[(int)sent.DayOfWeek];
        // The year is shown only when it differs from the reference year.
        return sent.Year == reference.Year ? sent.ToString("M月d日") : sent.ToString("yyyy年M月d日");
    }
}
