/*
 * Turns one stored message record into the display state of a chat row: its kind, text, image
 * size, bubble corners, quote text and which actions it allows. The constructor reads the record,
 * parses its quote and extra data, and reads E2E placeholder ids. It then calls ApplyKind to pick
 * Kind and Text. Later calls change the row in place. ApplyE2E swaps the placeholder for decrypted
 * content, ApplyEdit and UpdateQuote apply newer revisions, and MarkRevoked switches to revoked
 * text. Because Kind carries change notifications for every derived flag, setting it refreshes the
 * bindings.
 */
namespace VelbeTor.Desktop.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using System.Text.Json;

/// <summary>One row in the message list, built from a MessageRecord.</summary>
public partial class MessageViewModel : ViewModelBase
{
    /// <summary>
    /// These bounds are used by FitImage, which shrinks an image until it fits within 260 by 300.
    /// </summary>
    private const double MaxImageWidth = 260;
    private const double MaxImageHeight = 300;

    public MessageViewModel(MessageRecord record, int myUserId, bool isGroup, string imageUrl, bool timestampsUtc = false)
    {
        IsGroup = isGroup;
        Quote = MessageText.ParseQuote(record.Quote);
        MsgId = record.MsgId;
        // Uses the parsed SequenceToken string when it holds a valid long, for example "123" gives
        // 123. A null or non-numeric token falls back to the record's numeric Sequence.
        Sequence = long.TryParse(record.SequenceToken, out var sequence) ? sequence : record.Sequence;
        MsgType = record.MsgType;
        FromId = record.FromId;
        Nickname = record.Nickname;
        AvatarUrl = record.Avatar;
        // The non-zero check means a record with FromId 0 is never counted as mine, even when
        // myUserId is also 0.
        IsMine = record.FromId == myUserId && record.FromId != 0;
        ShowNickname = isGroup && !IsMine;
        SendTime = MessageText.ReadServerTime(record.SendTime, timestampsUtc);
        Extra = MessageText.ParseExtra(record.Extra);
        EditRevision = Extra.EditRevision;

        // Image size comes from the width and height in Extra here. ApplyE2E recomputes it later
        // from the decrypted file metadata.
        ImageUrl = imageUrl;
        (ImageWidth, ImageHeight) = FitImage(Extra.Width, Extra.Height);

        if (record.MsgType == Services.MsgType.E2E)
        {
            try
            {
                // The same Extra JSON is read a second time as an E2E placeholder to get the
                // conversation id and sequence. Malformed JSON leaves both at 0 instead of failing
                // construction.
                var placeholderE2E = JsonSerializer.Deserialize<E2EPlaceholderExtra>(record.Extra, E2EJson.Default.E2EPlaceholderExtra);
                E2EConversationId = placeholderE2E?.ConversationId ?? 0;
                E2ESeq = placeholderE2E?.Seq ?? 0;
            }
            catch (JsonException) { }
        }

        // Mixed parts are built for non-revoked mixed messages and are empty otherwise. ApplyKind
        // uses the count to choose between Mixed and Other.
        MixedParts = record.MsgType == Services.MsgType.Mixed && record.IsRevoked != 1 ? MixedMessagePart.From(Extra.Items) : [];
        // Runs last because ApplyKind reads IsMine, Nickname, Extra and MixedParts, which are all
        // assigned above.
        ApplyKind(record.IsRevoked == 1);
    }

    public string MsgId { get; }
    public long Sequence { get; }
    public int MsgType { get; }
    public int FromId { get; }
    public string Nickname { get; }
    public string AvatarUrl { get; }
    public bool IsMine { get; }
    public bool IsOthers => !IsMine;
    public bool ShowNickname { get; }
    public bool IsGroup { get; }
    public bool ShowAvatarColumn => IsGroup && !IsMine;

    /// <summary>The inline-quote context this message references, if any.</summary>
    public MessageQuote? Quote { get; private set; }

    /// <summary>
    /// A quote shows on text and mixed bubbles. Kind Other also counts here, because IsText
    /// includes it.
    /// </summary>
    public bool HasQuote => Quote != null && (IsText || IsMixed);

    public string QuoteTitle => string.IsNullOrWhiteSpace(Quote?.Nickname) ? "引用" : Quote.Nickname;

    /// <summary>
    /// Available content gets an edited suffix when its revision is above 0. A null or unrecognised
    /// state falls through to the generic link label.
    /// </summary>
    public string QuoteText => Quote?.State switch
    {
        "available" when Quote.EditRevision > 0 => Quote.Content + "（已编辑）",
        "available" => Quote.Content,
        "revoked" => "原消息已撤回",
        "unavailable" => "原消息不可用",
        _ => "查看原消息",
    };

    /// <summary>Updates the quoted origin's state and content. An "available"
    /// update is ignored once the origin is revoked or unavailable, or when it
    /// carries no newer revision.</summary>
    internal void UpdateQuote(string state, string content = "", int revision = 0)
    {
        // Returns early when there is no quote. An "available" update must also carry a strictly
        // higher revision. For example, a quote at revision 2 ignores an update with revision 2
        // and takes one with revision 3. Revoked and unavailable updates pass the guard whatever
        // their revision. Only QuoteText is re-notified.
        if (Quote is not { } quote
            || (state == "available" && (quote.State is "revoked" or "unavailable" || quote.EditRevision >= revision))) return;
        quote.State = state;
        quote.Content = content;
        quote.EditRevision = revision;
        if (state == "unavailable") quote.QuoteId = "";
        OnPropertyChanged(nameof(QuoteText));
    }

    /// <summary>HH:mm of the send time, prefixed when the message was edited.</summary>
    public string TimeShort => (EditRevision > 0 ? "已编辑 · " : "") + SendTime.ToString("HH:mm");

    /// <summary>
    /// Every flag computed from Kind is listed, so each assignment to Kind refreshes them all.
    /// CanRevoke also depends on E2EContent, which is why ApplyE2E raises it separately.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsText), nameof(IsImage), nameof(IsFile),
        nameof(IsMedia), nameof(IsCode), nameof(IsMixed), nameof(IsSystem), nameof(IsBubble),
        nameof(CanRevoke), nameof(CanEdit), nameof(CanCopy), nameof(CanReply), nameof(CanFavorite), nameof(HasQuote))]
    private MessageKind _kind;
    /// <summary>
    /// Starts from the revision in Extra and is raised by ApplyEdit. A value above 0 adds the
    /// edited prefix to TimeShort.
    /// </summary>
    public int EditRevision { get; private set; }

    [ObservableProperty]
    private string _text = "";

    [ObservableProperty]
    private Bitmap? _avatar;
    [ObservableProperty]
    private Bitmap? _image;
    [ObservableProperty]
    private bool _isNotificationTarget;
    [ObservableProperty]
    private bool _showTime;

    /// <summary>Server send time, as read by MessageText.ReadServerTime.</summary>
    public DateTime SendTime { get; }

    /// <summary>List-section label for this row's time.</summary>
    public string TimeText => FormatDivider(SendTime, DateTime.Now);

    /// <summary>Relative format for date dividers: today / yesterday / in the last week /
    /// else the date, with the year when it differs from now.</summary>
    public static string FormatDivider(DateTime t, DateTime now)
    {
        var day = t.Date;
        if (day == now.Date) return $"今天 {t:HH:mm}";
        if (day == now.Date.AddDays(-1)) return $"昨天 {t:HH:mm}";
        // Past days within the last six are labelled by weekday. DayOfWeek is 0 for Sunday, and it
        // indexes a seven-character string that starts with Sunday. Example: with now on Wednesday
        // the 10th, a time on Monday the 8th is 2 days back, so it gets the weekday label. A time
        // 7 days back, or any future date, falls through to the date formats.
        if (day < now.Date && now.Date - day < TimeSpan.FromDays(7)) return $"星期{"日一二三四五六"[(int)t.DayOfWeek]} {t:HH:mm}";
        // The year is included only when it differs from the current year.
        if (t.Year != now.Year) return $"{t:yyyy年M月d日 HH:mm}";
        return $"{t:M月d日 HH:mm}";
    }

    public MessageExtra Extra { get; }
    public string? ImageUrl { get; }
    public double ImageWidth { get; private set; }
    public double ImageHeight { get; private set; }
    public IReadOnlyList<MixedMessagePart> MixedParts { get; }

    /// <summary>First/last in a run of same-sender messages - drives bubble rounding.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNicknameLine), nameof(BubbleCorners))]
    private bool _isGroupStart = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BubbleCorners))]
    private bool _isGroupEnd = true;

    /// <summary>
    /// The CornerRadius order is top-left, top-right, bottom-right, bottom-left. My bubbles narrow
    /// their right-hand corners to 6 inside a run, and others' bubbles narrow their left-hand ones.
    /// The outer ends of a run stay at 18.
    /// </summary>
    public CornerRadius BubbleCorners => IsMine
        ? new CornerRadius(18, IsGroupStart ? 18 : 6, IsGroupEnd ? 18 : 6, 18)
        : new CornerRadius(IsGroupStart ? 18 : 6, 18, 18, IsGroupEnd ? 18 : 6);

    /// <summary>
    /// In a group, the nickname appears only above the first bubble of a same-sender run.
    /// </summary>
    public bool ShowNicknameLine => ShowNickname && IsGroupStart;

    /// <summary>Set when a revoke hides this record.</summary>
    [ObservableProperty]
    private bool _isHidden;

    public string FileName => Extra.Name ?? "文件";
    public string FileSize => MessageText.FormatSize(Extra.Size);
    public string CodeLang => string.IsNullOrEmpty(Extra.Lang) ? "代码" : Extra.Lang;

    /// <summary>
    /// A blank name falls back to a label chosen by MsgType: the video label for Video, and the
    /// voice label otherwise.
    /// </summary>
    public string MediaTitle => Extra.Name is { } name && !string.IsNullOrWhiteSpace(name)
        ? name : MsgType == Services.MsgType.Video ? "视频" : "语音";

    public string MediaSubtitle =>
        (Extra.Size > 0 ? MessageText.FormatSize(Extra.Size) + " · " : "") + "点击播放";
    public string FileSubtitle => $"{FileSize} · 点击下载";

    public bool IsText => Kind is MessageKind.Text or MessageKind.Other;
    public bool IsImage => Kind == MessageKind.Image;
    public bool IsFile => Kind == MessageKind.File;

    public bool IsCode => Kind == MessageKind.Code;

    public bool IsMedia => Kind == MessageKind.Media;

    public bool IsMixed => Kind == MessageKind.Mixed;
    public bool IsSystem => Kind is MessageKind.System or MessageKind.Revoked;
    public bool IsBubble => !IsSystem;
    /// <summary>
    /// For E2E rows, revoking needs decrypted content and a non-system kind. Other rows need a
    /// MsgType that is not a system type. Revoked rows are excluded in both cases.
    /// </summary>
    public bool CanRevoke => IsMine && Kind != MessageKind.Revoked
        && (IsE2E ? E2EContent != null && Kind != MessageKind.System : !Services.MsgType.IsSystem(MsgType));
    public bool CanEdit => IsMine && Kind == MessageKind.Text && MsgType == Services.MsgType.Text;
    public bool CanCopy => IsText || IsCode || (IsMixed && Text.Length > 0) || Kind == MessageKind.System;
    public bool CanReply => !IsSystem;

    /// <summary>
    /// Requires a positive sender id and a MsgType in the numeric range from the Text code through
    /// the GroupNotice code.
    /// </summary>
    public bool CanFavorite => !IsSystem && FromId > 0 && MsgType is >= Services.MsgType.Text and <= Services.MsgType.GroupNotice;

    public void MarkRevoked() => ApplyKind(true);

    // ---------------------------------------------------------------- e2e payload

    public bool IsE2E => MsgType == Services.MsgType.E2E;
    public long E2EConversationId { get; }
    public long E2ESeq { get; }

    /// <summary>The decrypted inner payload, once the manager has resolved it.</summary>
    public E2EPayload? E2EContent { get; private set; }

    public bool IsE2EResolved { get; private set; }

    /// <summary>Non-empty when the record's heads do not match this device's
    /// log - surfaced as a warning banner on the bubble.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasE2EWarning))]
    private string _e2EWarning = "";

    /// <summary>
    /// A non-empty warning shows the banner, and an empty string hides it.
    /// </summary>
    public bool HasE2EWarning => E2EWarning.Length > 0;

    [ObservableProperty]
    private bool _isE2EImported;

    /// <summary>Apply the decrypted view manager handed back in place of the
    /// generic placeholder record this VM was constructed with.</summary>
    public void ApplyE2E(E2EMessageView? view, bool synced)
    {
        // With a null view, a synced device shows the cannot-view text and counts the row as
        // resolved. Otherwise the row keeps the decrypting text and stays unresolved, so a later
        // call can still fill it in.
        if (!IsE2E) return;
        if (view is null)
        {
            Kind = MessageKind.System;
            Text = synced ? "此设备加入前的加密消息，无法在这台设备上查看" : "正在解密…";
            IsE2EResolved = synced;
            return;
        }
        IsE2EResolved = true;
        // The warning is set on a heads mismatch and cleared otherwise, so a repeated call can
        // remove an earlier banner.
        E2EWarning = view.Record.HeadsMismatch ? "设备日志不一致，可能有人在冒充" : "";
        IsE2EImported = view.Record.Imported;
        // The payload is kept, and then the revoked text replaces the content. Setting Kind to
        // Revoked already turns off CanRevoke.
        if (view.Record.Revoked)
        {
            E2EContent = view.Payload;
            ApplyKind(true);
            return;
        }
        if (view.Record.Failed || view.Payload is not { } payload)
        {
            Kind = MessageKind.System;
            Text = view.Record.NotJoined ? "此设备加入前的加密消息，无法在这台设备上查看" : "无法解密这条消息";
            return;
        }
        E2EContent = payload;
        // An E2E quote replaces any quote parsed from the record with a synthetic available quote
        // built from the preview.
        if (payload.Quote is { } e2eQuote)
            Quote = new MessageQuote { Nickname = "引用", Content = e2eQuote.Preview, State = "available" };
        switch (payload.Type)
        {
            case "text":
                Text = payload.Text ?? "";
                Kind = MessageKind.Text;
                break;
            // The when guard sends an image payload without file metadata to the default branch.
            // Writing into Extra makes FileName and FileSize show the decrypted metadata.
            case "image" when payload.File is { } image:
                (ImageWidth, ImageHeight) = FitImage(image.Width, image.Height);
                Extra.Name = image.Name;
                Extra.Size = image.Size;
                Text = "[图片]";
                Kind = MessageKind.Image;
                break;
            // Voice and video payloads are shown as File kind, not Media. A blank name becomes the
            // voice label for voice and the file label for the other two.
            case "file" or "voice" or "video" when payload.File is { } file:
                Extra.Name = string.IsNullOrWhiteSpace(file.Name) ? payload.Type == "voice" ? "语音" : "文件" : file.Name;
                Extra.Size = file.Size;
                Text = Extra.Name;
                Kind = MessageKind.File;
                break;
            // A revoke payload is a control message, so the row is hidden rather than shown.
            case "revoke":
                IsHidden = true;
                Kind = MessageKind.System;
                Text = "";
                break;
            default:
                Kind = MessageKind.System;
                Text = "无法解密这条消息";
                break;
        }
        // These are plain properties, not observable fields, so the view has to be told explicitly
        // that they changed.
        OnPropertyChanged(nameof(Quote));
        OnPropertyChanged(nameof(HasQuote));
        OnPropertyChanged(nameof(QuoteTitle));
        OnPropertyChanged(nameof(QuoteText));
        OnPropertyChanged(nameof(ImageWidth));
        OnPropertyChanged(nameof(ImageHeight));
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(FileSize));
        OnPropertyChanged(nameof(FileDetail));
        OnPropertyChanged(nameof(CanRevoke));
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FileDetail), nameof(E2EImageBadge))]
    private bool _e2EAttachmentExpired;
    /// <summary>
    /// E2E rows add either the expired notice or the encryption label after the size.
    /// </summary>
    public string FileDetail => IsE2E ? FileSize + " · " + (E2EAttachmentExpired ? "已过期，无法重新下载" : "端到端加密") : FileSize;
    public string E2EImageBadge => E2EAttachmentExpired ? "已过期，无法重新下载" : "加密图片";

    // ---------------------------------------------------------------- non-e2e payload
    public void ApplyEdit(MessageEdit edit)
    {
        // Applies to text messages that are not revoked, and only when the revision is strictly
        // newer. For example, at revision 1 an edit with revision 1 is ignored and one with
        // revision 2 is applied.
        if (MsgType != Services.MsgType.Text || Kind == MessageKind.Revoked || edit.EditRevision <= EditRevision) return;
        EditRevision = edit.EditRevision;
        Text = MessageText.Unescape(edit.Content);
        OnPropertyChanged(nameof(TimeShort));
    }

    private void ApplyKind(bool revoked)
    {
        if (revoked)
        {
            Kind = MessageKind.Revoked;
            // Other senders' revokes use their nickname, with a generic fallback when the nickname
            // is empty.
            Text = IsMine ? "你撤回了一条消息" : $"{(string.IsNullOrEmpty(Nickname) ? "对方" : Nickname)} 撤回了一条消息";
            return;
        }

        switch (MsgType)
        {
            case Services.MsgType.Text:
                Kind = MessageKind.Text;
                Text = MessageText.Unescape(Extra.Content);
                break;
            case Services.MsgType.Image:
                Kind = MessageKind.Image;
                Text = "[图片]";
                break;
            // Audio or video without a URL misses this case and reaches the default branch, which
            // shows system text or a type label.
            case Services.MsgType.Audio or Services.MsgType.Video when !string.IsNullOrEmpty(Extra.Url):
                Kind = MessageKind.Media;
                Text = MediaTitle;
                break;
            case Services.MsgType.File:
                Kind = MessageKind.File;
                Text = FileName;
                break;
            case Services.MsgType.Code:
                Kind = MessageKind.Code;
                Text = MessageText.Unescape(Extra.Code);
                break;
            case Services.MsgType.E2E:
                Kind = MessageKind.System;
                Text = "正在解密…";
                break;
            case Services.MsgType.Mixed:
                Kind = MixedParts.Count > 0 ? MessageKind.Mixed : MessageKind.Other;
                // Only the non-image parts are joined with newlines. This text is what copying
                // uses, and CanCopy requires it to be non-empty.
                Text = MixedParts.Count > 0
                    ? string.Join("\n", MixedParts.Where(part => !part.IsImage).Select(part => part.Value))
                    : "[图文消息]";
                break;
            case Services.MsgType.Forward:
                Kind = MessageKind.Other;
                // Forwarded records are flattened into "nickname：content" lines under a header. An
                // empty or missing list shows a placeholder instead.
                Text = Extra.Records is { Count: > 0 } records
                    ? "[聊天记录]\n" + string.Join("\n", records.Select(r =>
                        $"{r.Nickname}：{MessageText.Unescape(r.Content)}"))
                    : "[转发消息]";
                break;
            case Services.MsgType.GroupNotice:
                Kind = MessageKind.Other;
                // TrimEnd drops the trailing newline that is left when the content is empty.
                Text = $"[群公告] {MessageText.Unescape(Extra.Title)}\n{MessageText.Unescape(Extra.Content)}".TrimEnd();
                break;
            default:
                if (Services.MsgType.IsSystem(MsgType))
                {
                    Kind = MessageKind.System;
                    Text = MessageText.SystemText(MsgType, Extra);
                }
                else
                {
                    Kind = MessageKind.Other;
                    Text = $"{MessageText.TypeLabel(MsgType)}（请在网页版查看）";
                }
                break;
        }
    }

    internal static (double W, double H) FitImage(int width, int height)
    {
        // Missing or non-positive dimensions get a 180 by 180 box. Otherwise the scale is capped
        // at 1, so small images are never enlarged. Example: 520 by 300 gives a scale of min(1,
        // 0.5, 1) = 0.5, so the box is 260 by 150. For 1000 by 50 the scale is 0.26, which gives
        // 260 by 13, and the height is then raised to the 40 floor.
        if (width <= 0 || height <= 0) return (180, 180);
        var scale = Math.Min(1d, Math.Min(MaxImageWidth / width, MaxImageHeight / height));
        return (Math.Max(40, width * scale), Math.Max(40, height * scale));
    }
}
