/*
 * Code-behind for the chat message pane. It follows the `MessagesViewModel` from the DataContext
 * and its `CurrentChat`, and re-subscribes to that chat's events whenever it changes. It keeps the
 * scroll view pinned to the newest message unless the user scrolls away, and it loads older
 * history when the user scrolls up near the top. It pages through history to find and centre a
 * notification's target message while `_anchorLookup` is set; the automatic scrolling waits until
 * that lookup ends. It also routes composer keys (send, IME, cancelling attachments, saving edits)
 * and runs the group mention picker, whose async results are checked against `_mentionRequest`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lumen.UI.Controls;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.ViewModels;

namespace VelbeTor.Desktop.Views;

public partial class MessagesPage : UserControl
{
    MessagesViewModel? _vm;
    ChatViewModel? _chat;
    bool _loadingOlder;
    /// <summary>
    /// True while the view should stay at the bottom. It is cleared once the user scrolls 48 px or
    /// more above the end, and it controls whether the Latest button shows.
    /// </summary>
    bool _followLatest;
    /// <summary>
    /// Counts messages from others that arrived while the view was not following the latest
    /// message; the Latest button's label shows this count.
    /// </summary>
    int _newMessages;
    /// <summary>
    /// Each mention refresh takes a new value, and `CloseMentions` also increments it, so a refresh
    /// whose await finishes after a newer request sees a mismatch and discards its result.
    /// </summary>
    int _mentionRequest;
    /// <summary>
    /// Set during `AcceptMention` so that text and caret changes caused by inserting the mention do
    /// not start a new mention search.
    /// </summary>
    bool _insertingMention;
    /// <summary>
    /// Non-null only while a notification lookup runs. `ScrollToEnd` and `OnScrollChanged` do
    /// nothing while it is set, so they cannot pull the view away from the target.
    /// </summary>
    CancellationTokenSource? _anchorLookup;
    /// <summary>
    /// Remembers which message had `IsNotificationTarget` set so that the flag can be cleared
    /// later.
    /// </summary>
    MessageViewModel? _highlightedMessage;
    /// <summary>
    /// Caps how many older pages a notification lookup loads before it gives up and stays at the
    /// latest view.
    /// </summary>
    const int NotificationMaxPages = 10;
    bool _allowTextPaste;
    /// <summary>
    /// These dialogs are closed when the pane switches to a different chat, and a new anchor also
    /// closes the message dialog.
    /// </summary>
    Window? _messageDialog, _voiceHistoryDialog;

    internal void FocusSessionSearch()
    {
        // Selecting all the text after focusing lets new typing replace the previous search.
        SessionSearch.Focus();
        SessionSearch.SelectAll();
    }

    public MessagesPage()
    {
        _followLatest = true;
        InitializeComponent();

        // Tunnel routing lets the composer see Enter before the TextBox handles it, so Enter can
        // send instead of inserting a line break.
        Composer.AddHandler(InputElement.KeyDownEvent, OnComposerKeyDown, RoutingStrategies.Tunnel);
        // Direct and Bubble routing makes this handler run after the composer's tunnel handler, so
        // it can skip keys that handler already marked handled.
        ComposerPanel.AddHandler(
            InputElement.KeyDownEvent,
            OnComposerPanelKeyDown,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        EditInput.AddHandler(InputElement.KeyDownEvent, OnEditInputKeyDown, RoutingStrategies.Tunnel);
        Composer.PastingFromClipboard += OnComposerPasted;
        ComposerPanel.AddHandler(DragDrop.DragOverEvent, OnComposerDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ComposerPanel.AddHandler(DragDrop.DropEvent, OnComposerDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The mention query depends on the caret position, so moving the caret re-runs detection
        // even when the text is unchanged.
        Composer.PropertyChanged += (_, args) =>
        {
            if (args.Property == TextBox.CaretIndexProperty) _ = RefreshMentionsAsync();
        };
        // Tunnel routing lets a left click accept the option before the list item handles the
        // press itself.
        MentionList.AddHandler(
            InputElement.PointerPressedEvent,
            OnMentionPointerPressed,
            RoutingStrategies.Tunnel);

        DataContextChanged += (_, _) => Attach(DataContext as MessagesViewModel);
    }

    void Attach(MessagesViewModel? vm)
    {
        // The old view model is unsubscribed first, so switching DataContext never leaves two
        // handlers attached.
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = vm;
        if (_vm is not null) _vm.PropertyChanged += OnVmPropertyChanged;
        // This runs for a null view model too, which detaches the previous chat's handlers.
        AttachChat(_vm?.CurrentChat);
    }

    void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(MessagesViewModel.CurrentChat))
            AttachChat(_vm?.CurrentChat);
    }

    void AttachChat(ChatViewModel? chat)
    {
        // Dialogs, including the owned window named "BlockedContacts", close only on a real chat
        // change; re-attaching the same chat leaves them open.
        if (!ReferenceEquals(chat, _chat))
        {
            _messageDialog?.Close();
            _voiceHistoryDialog?.Close();
            (TopLevel.GetTopLevel(this) as Window)?.OwnedWindows
                .FirstOrDefault(window => window.Name == "BlockedContacts")
                ?.Close();
        }

        // Any running lookup and any highlight are dropped even for the same chat, because the
        // anchor is re-read below.
        CancelMessageAnchor();
        ClearMessageHighlight();
        // Unsubscribes the same seven events that are subscribed below, so each chat holds at most
        // one handler per event from this page.
        if (_chat is not null)
        {
            _chat.ScrollToEndRequested -= ScrollToEnd;
            _chat.MessageAppended -= OnMessageAppended;
            _chat.FocusComposerRequested -= FocusComposer;
            _chat.PropertyChanged -= OnChatPropertyChanged;
            _chat.SafetyNumberRequested -= OnSafetyNumberRequested;
            _chat.LinkDeviceRequested -= OnLinkDeviceRequested;
            _chat.GroupEncryptionRequested -= OnGroupEncryptionRequested;
        }
        _chat = chat;
        CloseMentions();
        ResetLatest();
        if (_chat is null) return;
        _chat.ScrollToEndRequested += ScrollToEnd;
        _chat.MessageAppended += OnMessageAppended;
        _chat.FocusComposerRequested += FocusComposer;
        _chat.PropertyChanged += OnChatPropertyChanged;
        _chat.SafetyNumberRequested += OnSafetyNumberRequested;
        _chat.LinkDeviceRequested += OnLinkDeviceRequested;
        _chat.GroupEncryptionRequested += OnGroupEncryptionRequested;
        ScrollToEnd();
        // The chat pane appears only after this property change, so defer
        // focus until the composer is in the visual tree.
        Dispatcher.UIThread.Post(() => Composer.Focus(), DispatcherPriority.Background);
        // Picks up an anchor the new chat already holds.
        ShowMessageAnchor();
    }

    void OnChatPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ChatViewModel.MessageAnchor))
        {
            var id = _chat?.MessageAnchor;
            // Only a non-empty anchor starts a lookup, so the null that `ShowMessageAnchor`
            // assigns when it takes the anchor does not start another.
            if (id is { Length: > 0 })
            {
                CancelMessageAnchor();
                ShowMessageAnchor();
            }
        }
        if (args.PropertyName == nameof(ChatViewModel.IsLoading))
        {
            // Retry once loading ends so an anchor that arrived while the
            // chat was loading is not lost.
            if (_chat?.IsLoading == false)
                Dispatcher.UIThread.Post(ShowMessageAnchor, DispatcherPriority.Background);
        }
        if (args.PropertyName == nameof(ChatViewModel.IsEditing))
        {
            // Captures the chat so the posted callback can check that it is still current and
            // still editing, then focuses the edit box with the caret at the end of the text.
            if (_chat is { IsEditing: true } chat)
                Dispatcher.UIThread.Post(() =>
                {
                    if (!ReferenceEquals(_chat, chat) || !chat.IsEditing) return;
                    EditInput.Focus();
                    EditInput.CaretIndex = EditInput.Text?.Length ?? 0;
                }, DispatcherPriority.Background);
        }
    }

    void ShowMessageAnchor()
    {
        var chat = _chat;
        // Returns early while the chat is loading (the `IsLoading` handler retries), when there is
        // no anchor, or when the pane is not hosted in a Window.
        if (chat is null || chat.IsLoading ||
            chat.MessageAnchor is not { Length: > 0 } id ||
            TopLevel.GetTopLevel(this) is not Window) return;

        CancelMessageAnchor();
        // Clearing the anchor makes each request run once.
        chat.MessageAnchor = null;
        _messageDialog?.Close();
        // Each lookup gets its own token source; later code compares it by reference with
        // `_anchorLookup` to tell whether this lookup is still the current one.
        var lookup = new CancellationTokenSource();
        _anchorLookup = lookup;
        _ = LocateNotificationAsync(chat, id, lookup);
    }

    async Task LocateNotificationAsync(
        ChatViewModel chat,
        string id,
        CancellationTokenSource lookup)
    {
        try
        {
            // Clears `ContextMessages` so the search runs against `chat.Messages`.
            chat.ContextMessages = null;
            // Observe the freshly loaded latest window before searching
            // older history.
            if (!chat.IsLoaded || FindLive(chat, id) is null) await chat.LoadAsync();
            // Stops as soon as the message is found, when no history remains, or after
            // `NotificationMaxPages` pages; with 10, at most ten older pages are loaded.
            for (var pages = 0; FindLive(chat, id) is null && chat.HasMore &&
                pages < NotificationMaxPages; pages++)
            {
                if (lookup.IsCancellationRequested || !ReferenceEquals(chat, _chat)) return;
                // A page that adds nothing while the chat still reports loading ends the search,
                // since no progress is possible yet.
                if (await chat.LoadOlderAsync(cancellationToken: lookup.Token) == 0 && chat.IsLoading) break;
            }
            if (lookup.IsCancellationRequested || !ReferenceEquals(chat, _chat)) return;
            var message = FindLive(chat, id);
            if (message is null || message.IsHidden)
            {
                // A missing or hidden target leaves the chat at its normal
                // latest view.
                EndLookupAtLatest(lookup);
                return;
            }
            // Background priority lets the containers for newly loaded messages be created before
            // the scroll position is measured.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (lookup.IsCancellationRequested || !ReferenceEquals(chat, _chat)) return;
                ScrollToNotificationMessage(message);
            }, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
        }
        catch (ApiException error)
        {
            // An error is reported only if this lookup is still current for the same chat;
            // otherwise it is ignored.
            if (!lookup.IsCancellationRequested && ReferenceEquals(chat, _chat))
            {
                Toast.Error("无法定位消息", error.Message);
                EndLookupAtLatest(lookup);
            }
        }
        finally
        {
            // A newer lookup may already own the field, so it is cleared only when it still holds
            // this token source.
            if (ReferenceEquals(_anchorLookup, lookup)) _anchorLookup = null;
            lookup.Dispose();
        }
    }

    static MessageViewModel? FindLive(ChatViewModel chat, string id)
    {
        return chat.Messages.FirstOrDefault(row => row.MsgId == id);
    }

    void EndLookupAtLatest(CancellationTokenSource lookup)
    {
        // The field must be cleared first, because `ScrollToEnd` does nothing while a lookup is
        // recorded.
        if (ReferenceEquals(_anchorLookup, lookup)) _anchorLookup = null;
        ScrollToEnd();
    }

    void CancelMessageAnchor()
    {
        var lookup = _anchorLookup;
        // The field is cleared before cancelling, so a scroll request made right after this call
        // is not blocked by the old lookup.
        _anchorLookup = null;
        lookup?.Cancel();
    }

    void ClearMessageHighlight()
    {
        if (_highlightedMessage is not null)
            _highlightedMessage.IsNotificationTarget = false;
        _highlightedMessage = null;
    }

    internal void ScrollToNotificationMessage(MessageViewModel message)
    {
        // Forces a layout pass so the container for the message exists if the list realizes it.
        ChatRecords.UpdateLayout();
        // Returns without highlighting or scrolling when no container exists for the message.
        if (ChatRecords.ContainerFromItem(message) is not { } container) return;

        ClearMessageHighlight();
        _highlightedMessage = message;
        message.IsNotificationTarget = true;
        Scroller.Focus();

        // Centres the message. For example, with offset 1000, a viewport 600 high and the
        // container's midpoint 450 below the viewport top, the new offset is 1000 + 450 − 300 =
        // 1150, clamped to the scrollable range.
        if (container.TranslatePoint(
                new Point(0, container.Bounds.Height / 2),
                Scroller) is { } position)
        {
            var maximum = Math.Max(0, Scroller.Extent.Height - Scroller.Viewport.Height);
            Scroller.Offset = new Vector(
                Scroller.Offset.X,
                Math.Clamp(
                    Scroller.Offset.Y + position.Y - Scroller.Viewport.Height / 2,
                    0,
                    maximum));
        }
        else container.BringIntoView();

        // After the jump, the view keeps following new messages only if it ended within 48 px of
        // the bottom and is not showing a context window.
        _followLatest = _chat?.IsViewingContext != true &&
            Scroller.Extent.Height - Scroller.Viewport.Height - Scroller.Offset.Y < 48;
        _newMessages = 0;
        UpdateLatestButton();
    }

    void FocusComposer() => Composer.Focus();

    void OnRetryOutgoing(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext supplies the queued outgoing text, identified by its Id.
        if (sender is Control { DataContext: OutgoingText outgoing })
            _chat?.RetryOutgoingText(outgoing.Id);
    }

    void OnRestoreRejected(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: OutgoingText outgoing })
        {
            _chat?.RestoreRejectedText(outgoing.Id);
            Composer.Focus();
        }
    }

    void OnComposerTextChanged(object? sender, TextChangedEventArgs e)
    {
        // A typing signal is sent only for non-empty text; the mention check runs either way.
        if (!string.IsNullOrEmpty(Composer.Text))
            _chat?.NotifyTyping();
        _ = RefreshMentionsAsync();
    }

    void OnMessageAppended(bool mine)
    {
        // The user's own messages always scroll to the end; messages from others do so only while
        // following, otherwise they add to the counter.
        if (mine || _followLatest) ScrollToEnd();
        else
        {
            _newMessages++;
            UpdateLatestButton();
        }
    }

    void UpdateLatestButton()
    {
        // The button shows while viewing a context window or while not following; with 3 pending
        // messages, the label includes the count 3.
        Latest.IsVisible = _chat?.IsViewingContext == true || !_followLatest;
        Latest.Content = _newMessages == 0
            ? "回到最新消息"
            : $"回到最新消息（{_newMessages} 条新消息）";
    }

    void ResetLatest()
    {
        _followLatest = true;
        _newMessages = 0;
        UpdateLatestButton();
    }

    void OnLatest(object? sender, RoutedEventArgs e)
    {
        // Cancels the lookup first so that `ScrollToEnd` is not blocked by it.
        CancelMessageAnchor();
        ClearMessageHighlight();
        if (_chat is not null) _chat.ContextMessages = null;
        ScrollToEnd();
    }

    void ScrollToEnd()
    {
        // An in-flight notification lookup owns the scroll anchor. The user
        // can still press the latest button above, which passes through this
        // same method explicitly after the cancellation.
        if (_anchorLookup is not null || _chat?.IsViewingContext == true) return;
        var chat = _chat;
        ResetLatest();
        // Posted at background priority so new content has been measured first. The checks are
        // repeated because the chat, following state or lookup may change before the callback
        // runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(chat, _chat) && _followLatest &&
                _anchorLookup is null &&
                chat?.IsViewingContext != true) Scroller.ScrollToEnd();
        }, DispatcherPriority.Background);
    }

    async void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // While a lookup runs or a context window is shown, scroll events neither change following
        // state nor load history.
        if (_anchorLookup is not null || _chat?.IsViewingContext == true) return;
        // An offset change the user made sets following from the distance to the bottom; growth in
        // content while following scrolls to the new end instead.
        if (e.OffsetDelta.Y != 0 && !_loadingOlder)
        {
            if (Scroller.Extent.Height - Scroller.Viewport.Height -
                Scroller.Offset.Y < 48) ResetLatest();
            else
            {
                _followLatest = false;
                UpdateLatestButton();
            }
        }
        else if (e.ExtentDelta.Y > 0 && _followLatest && !_loadingOlder) ScrollToEnd();

        var chat = _chat;
        // Older history loads only when the offset is 60 or less, the movement was upward, more
        // history exists and no load is running.
        if (chat is null || _loadingOlder || !chat.HasMore ||
            Scroller.Offset.Y > 60 || e.OffsetDelta.Y >= 0) return;
        _loadingOlder = true;
        var extentBefore = Scroller.Extent.Height;
        var offsetBefore = Scroller.Offset.Y;
        try
        {
            var added = await chat.LoadOlderAsync();
            if (added > 0)
            {
                // Keep the same messages in view after older ones are
                // prepended above them.
                Dispatcher.UIThread.Post(() =>
                {
                    // Restores the reading position. For example, extent 2000 and offset 30
                    // before, extent 2800 after: the offset becomes 30 + 800 = 830.
                    var grown = Scroller.Extent.Height - extentBefore;
                    if (ReferenceEquals(chat, _chat) && !chat.IsViewingContext)
                        Scroller.Offset = new Vector(
                            Scroller.Offset.X,
                            offsetBefore + grown);
                }, DispatcherPriority.Background);
            }
        }
        finally { _loadingOlder = false; }
    }

    void OnComposerKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter, Escape, Up and Down are handled here; every other key goes to the TextBox
        // unchanged.
        if (e.Key is not (Key.Enter or Key.Escape or Key.Down or Key.Up)) return;
        if (HasPreedit(Composer))
        {
            // During IME composition, plain Enter is swallowed so it neither sends nor breaks the
            // line, and the other keys pass through to the IME.
            e.Handled = e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            return;
        }
        if (MentionPicker.IsVisible && e.KeyModifiers == KeyModifiers.None)
        {
            switch (e.Key)
            {
                case Key.Up or Key.Down:
                {
                    var direction = e.Key == Key.Up ? -1 : 1;
                    // Moves the selection one row and clamps it to the list bounds, so Up on the
                    // first item stays on the first item.
                    MentionList.SelectedIndex = Math.Clamp(
                        MentionList.SelectedIndex + direction,
                        0,
                        MentionList.ItemCount - 1);
                    MentionList.ScrollIntoView(MentionList.SelectedIndex);
                    e.Handled = true;
                    return;
                }
                case Key.Escape:
                    CloseMentions();
                    e.Handled = true;
                    return;
                // Enter accepts a mention only when an option is selected; otherwise it falls
                // through to sending.
                case Key.Enter when MentionList.SelectedItem is GroupMentionOption option:
                    AcceptMention(option);
                    e.Handled = true;
                    return;
            }
        }
        // One modifier-free Enter sends and never inserts a line break into
        // the draft. Shift+Enter remains available for an intentional `\n`.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            if (_chat?.SendCommand.CanExecute(null) == true)
                _chat.SendCommand.Execute(null);
        }
    }

    void OnComposerPanelKeyDown(object? sender, KeyEventArgs e)
    {
        // Mentions and preedit own composer navigation first. With neither
        // active, a modifier-free Escape cancels an unfinished file or image
        // batch.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None ||
            HasPreedit(Composer)) return;
        // The key is consumed only when there were pending attachments to cancel; otherwise Escape
        // continues to bubble.
        if (_chat?.CancelPendingAttachments() == true)
        {
            e.Handled = true;
            Composer.Focus();
        }
    }

    void OnEditInputKeyDown(object? sender, KeyEventArgs e)
    {
        // The edit input is a separate TextBox that OnComposerKeyDown never
        // sees. Mirror its Enter-to-save handling; Shift+Enter still breaks.
        if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
        e.Handled = true;
        // Do not let an IME confirmation save or leave stale text behind.
        if (!HasPreedit(EditInput) && _chat?.SaveEditCommand.CanExecute(null) == true)
            _chat.SaveEditCommand.Execute(null);
    }

    static bool HasPreedit(TextBox input)
    {
        // Preedit text is read from the first `TextPresenter` inside the TextBox's visual tree;
        // with no presenter, the result is false.
        return !string.IsNullOrEmpty(input.GetVisualDescendants()
            .OfType<TextPresenter>().FirstOrDefault()?.PreeditText);
    }

    async Task RefreshMentionsAsync()
    {
        // Captures this call's number before the await, so a newer call or a `CloseMentions` call
        // makes this result stale.
        var request = ++_mentionRequest;
        // The picker closes unless the chat is a group and a mention query is found at the caret,
        // and also while a mention is being inserted.
        if (_insertingMention || _chat is not { Session.IsGroup: true } chat ||
            GroupMentionDraft.FindQuery(Composer.Text ?? "", Composer.CaretIndex)
                is not { } query)
        {
            CloseMentions();
            return;
        }
        IReadOnlyList<GroupMentionOption> options;
        try
        {
            options = await chat.FindMentionOptionsAsync(query.Text);
            if (request != _mentionRequest || !ReferenceEquals(chat, _chat)) return;
            // The previously selected user stays selected when still present in the new list;
            // otherwise the first option is selected.
            var previous = (MentionList.SelectedItem as GroupMentionOption)?.UserId;
            MentionList.ItemsSource = options;
            MentionPicker.IsVisible = options.Count > 0;
            if (options.Count > 0)
                MentionList.SelectedItem = options.FirstOrDefault(item => item.UserId == previous) ?? options[0];
        }
        catch (ApiException)
        {
            // A failed search closes the picker only if no newer request has started.
            if (request == _mentionRequest) CloseMentions();
        }
    }

    void CloseMentions()
    {
        // Incrementing the counter invalidates any search still awaiting results.
        _mentionRequest++;
        MentionPicker.IsVisible = false;
        MentionList.ItemsSource = null;
    }

    void OnMentionPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press counts. The item is found from the press source or its nearest
        // `ListBoxItem` ancestor.
        if (!e.GetCurrentPoint(MentionList).Properties.IsLeftButtonPressed ||
            e.Source is not Visual source) return;
        var item = source as ListBoxItem ??
            source.FindAncestorOfType<ListBoxItem>();
        if (item?.DataContext is GroupMentionOption option)
        {
            AcceptMention(option);
            e.Handled = true;
        }
    }

    void AcceptMention(GroupMentionOption option)
    {
        // The query is found again from the live text and caret, so the replacement targets what
        // is in the composer now.
        if (_chat is not { Session.IsGroup: true } chat || Composer.Text is not { } text ||
            GroupMentionDraft.FindQuery(text, Composer.CaretIndex) is not { } query) return;
        _insertingMention = true;
        try
        {
            // The chat's draft is set to the composer text before `InsertMention` rewrites it;
            // `InsertMention` returns the caret position after the inserted mention.
            chat.Draft = text;
            var caret = chat.InsertMention(query, option);
            Composer.Focus();
            Composer.CaretIndex = caret;
        }
        finally
        {
            // The flag is reset and the picker closed even if insertion throws.
            _insertingMention = false;
            CloseMentions();
        }
    }

    void OnStartChat(object? sender, RoutedEventArgs e) => MainViewModel?.ShowContacts();
    async void OnSelfChat(object? sender, RoutedEventArgs e)
    {
        // Does nothing when no view model is attached.
        if (_vm is not null) await _vm.OpenSelfChatAsync();
    }

    void OnAddFriend(object? sender, RoutedEventArgs e) => MainViewModel?.ShowAddFriend();
}
