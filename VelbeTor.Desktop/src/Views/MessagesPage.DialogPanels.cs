/*
 * Three nested helpers of MessagesPage hold the controls, services and event handlers for three
 * dialogs: a blocked-contacts list, a voice-call history list, and a message search that uses
 * either the server or a local end-to-end index. Properties are assigned from outside before the
 * handlers run, and each lifetime source supplies the token that async calls pass on. A busy flag
 * in the blocked and search helpers drops a new operation while one is still running. The search
 * passes a query through RunSearchAsync, which picks the mode and calls SetMode, then fetches a
 * page. Render rebuilds the result rows, and a clicked row closes the dialog and scrolls the page
 * to that message.
 */
using System.Runtime.InteropServices;
using System.Threading;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using VelbeTor.Desktop.Services.E2E;
using VelbeTor.Desktop.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lumen.UI.Dialogs;
using Lumen.UI.Icons;
using Lumen.UI.Primitives;
using Lumen.UI.Theming;
using Microsoft.Win32;

namespace VelbeTor.Desktop.Views;

public partial class MessagesPage : UserControl
{
    /// <summary>
    /// Optionally changes one contact's blocked state, then rebuilds the list of blocked users and
    /// the state of the button that blocks the current peer.
    /// </summary>
    private sealed class BlockedContactsPanel
    {
        /// <summary>
        /// Dereferenced with ! in LoadAsync, so it must be set before the first load.
        /// </summary>
        public ApiClient? api { get; set; }

        /// <summary>
        /// A null peer keeps the block button disabled after every load.
        /// </summary>
        public int? peer { get; set; }

        public CancellationTokenSource lifetime { get; set; } = null!;

        public StackPanel rows { get; set; } = null!;

        public TextBlock status { get; set; } = null!;

        public Button block { get; set; } = null!;

        /// <summary>
        /// A LoadAsync call made while another is running returns at once, so a click during a load
        /// is dropped rather than queued.
        /// </summary>
        public bool busy { get; set; }

        public void CancelOnWindowClosed(object? sender, EventArgs e)
        {
            lifetime.Cancel();
        }

        /// <summary>
        /// With a user, the blocked flag is sent first and the list is always fetched again
        /// afterwards. For example, LoadAsync(7, false) unblocks user 7 and then reloads the list.
        /// </summary>
        public async Task LoadAsync(int? user = null, bool blocked = false)
        {
            if (busy)
            {
                return;
            }

            busy = true;
            // The button is enabled again only after a successful load; after an error it stays
            // disabled.
            block.IsEnabled = false;
            try
            {
                if (user is int target)
                {
                    await api!.SetContactBlockedAsync(target, blocked, lifetime.Token);
                }

                var response = await api!.BlockedContactsAsync(lifetime.Token);
                // Rows are cleared only once the fetch has succeeded, so a failure leaves the old
                // rows and appends a retry button.
                rows.Children.Clear();
                status.Text = response.Items.Count == 0 ? "没有拉黑的用户" : "";
                foreach (var contact in response.Items)
                {
                    var id = contact.UserId;
                    // An empty or whitespace nickname falls back to the numeric id, such as "42".
                    var name = string.IsNullOrWhiteSpace(contact.Nickname) ? $"{id}" : contact.Nickname;
                    var button = new Button { Content = $"解除拉黑 · {name}" };
                    // The loop-local id is captured, so each button unblocks its own contact.
                    button.Click += async (_, _) => await LoadAsync(id, false);
                    rows.Children.Add(button);
                }

                // Enabled only when a peer exists and is not already in the list. A peer of 5 with
                // 5 in the list stays disabled. Resetting the label also clears any pending
                // confirmation.
                block.IsEnabled = peer is not null && response.Items.All(contact => contact.UserId != peer);
                block.Content = "拉黑当前用户";
            }
            catch (ApiException ex)
            {
                status.Text = ex.Message;
                // Each failed load appends another retry button below the existing rows.
                var retry = new Button { Content = "重新加载" };
                retry.Click += async (_, _) => await LoadAsync();
                rows.Children.Add(retry);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>
        /// Blocking takes two clicks. The first click shows a warning and changes the label, and
        /// the second click, seen through that label, performs the block.
        /// </summary>
        public async void OnBlockClick(object? sender, RoutedEventArgs e)
        {
            if (object.Equals(block.Content, "确认拉黑"))
            {
                // A successful load puts the label back to its first text.
                await LoadAsync(peer, true);
                return;
            }

            status.Text = "拉黑后双方都无法发送私聊消息。";
            block.Content = "确认拉黑";
        }

        public async void OnOpened(object? sender, EventArgs e)
        {
            await LoadAsync();
        }
    }

    private sealed partial class VoiceCallHistoryPanel
    {
        public Window dialog { get; set; } = null!;

        public VoiceCalls voice { get; set; } = null!;

        public ChatViewModel chat { get; set; } = null!;

        public TextBlock message { get; set; } = null!;

        public StackPanel rows { get; set; } = null!;

        public Button dial { get; set; } = null!;

        public void OnClose(object? sender, RoutedEventArgs e)
        {
            dialog.Close();
        }

        /// <summary>
        /// Loads the history for chat.ToFromId. If the dialog was closed during the await, the
        /// results are dropped and nothing is touched.
        /// </summary>
        public async void OnOpened(object? sender, EventArgs e)
        {
            try
            {
                var records = await voice.HistoryAsync(chat.ToFromId);
                if (!dialog.IsVisible)
                {
                    return;
                }

                message.Text = records.Count == 0 ? "暂无通话记录" : "";
                // The message line is shown only when there are no records.
                message.IsVisible = records.Count == 0;
                foreach (var call in records)
                {
                    // A call counts as outgoing when its caller is the signed-in user.
                    var direction = call.Caller == voice.UserId ? "呼出" : "呼入";
                    // CreatedAt is read as Unix milliseconds and shown in local time in the
                    // culture's short date and time form.
                    var time = DateTimeOffset.FromUnixTimeMilliseconds(call.CreatedAt).LocalDateTime;
                    rows.Children.Add(new TextBlock { Text = $"{direction} · {call.ResultText}    {time:g}", TextWrapping = TextWrapping.Wrap });
                }
            }
            catch (ApiException)
            {
                // Only ApiException is caught here, and its text is shown only while the dialog is
                // still open.
                if (dialog.IsVisible)
                {
                    message.Text = "无法加载通话记录";
                }
            }
        }
    }

    private sealed partial class MessageSearchPanel
    {
        public CancellationTokenSource lifetime { get; set; } = null!;

        /// <summary>
        /// True when the current results come from the local end-to-end search rather than the
        /// server.
        /// </summary>
        public bool local { get; set; }

        public StackPanel rows { get; set; } = null!;

        public Button next { get; set; } = null!;

        /// <summary>
        /// Server results build up across pages, and cursor holds the token for the next page; null
        /// or empty means there are no more pages.
        /// </summary>
        public List<MessageRecord> matches { get; set; } = null!;

        public string? cursor { get; set; }

        /// <summary>
        /// Holds the local hits shown so far. localNext is the offset of the next page in
        /// localHits, or null when all hits have been shown.
        /// </summary>
        public List<E2ESearchHit> localShown { get; set; } = null!;

        public int? localNext { get; set; }

        /// <summary>
        /// The term behind the current results, which Next reuses. It stays empty until a search
        /// completes, and the "no matches" texts are not shown while it is empty.
        /// </summary>
        public string query { get; set; } = "";

        public TextBlock localHint { get; set; } = null!;

        public TextBox input { get; set; } = null!;

        public bool busy { get; set; }

        public Button search { get; set; } = null!;

        public TextBlock status { get; set; } = null!;

        public ChatViewModel chat { get; set; } = null!;

        public MessagesPage owner { get; set; } = null!;

        public Window dialog { get; set; } = null!;

        /// <summary>
        /// Filled on the first local search through ??= and reused after that.
        /// </summary>
        public Func<int, string?> senderName { get; set; } = null!;

        public IReadOnlyList<E2ESearchHit> localHits { get; set; } = null!;

        public ScrollViewer scroll { get; set; } = null!;

        public void CancelOnWindowClosed(object? sender, EventArgs e)
        {
            lifetime.Cancel();
        }

        /// <summary>
        /// One search step at a time: the buttons stay disabled while it runs, a server error shows
        /// in the status line and a cancelled step ends quietly.
        /// </summary>
        public async Task RunAsync(Func<Task> work)
        {
            if (busy)
            {
                return;
            }

            busy = true;
            search.IsEnabled = next.IsEnabled = false;
            try
            {
                await work();
            }
            catch (Exception ex) when (ex is ApiException or E2EException or E2EEngineException
                or E2EStoreTamperedException or IOException)
            {
                // When the lifetime has been cancelled, the error is not shown.
                if (!lifetime.IsCancellationRequested)
                {
                    status.Text = ex.Message;
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
            }
            finally
            {
                busy = false;
                search.IsEnabled = next.IsEnabled = true;
            }
        }

        /// <summary>
        /// Changing mode throws away both kinds of results, the cursors and the query, so paging
        /// never mixes server and local pages. Keeping the same mode keeps all state.
        /// </summary>
        public void SetMode(bool isLocal)
        {
            if (local != isLocal)
            {
                rows.Children.Clear();
                next.IsVisible = false;
                matches.Clear();
                cursor = null;
                localShown.Clear();
                localNext = null;
                query = "";
            }
            local = isLocal;
            localHint.IsVisible = isLocal;
            input.PlaceholderText = isLocal ? "搜索本机聊天记录的文字或文件名" : "搜索本会话文本";
        }

        /// <summary>
        /// Fetches the context of a server result. The result is ignored if the dialog has closed
        /// or the page has switched to another chat meanwhile.
        /// </summary>
        public Task OpenResultAsync(string id)
            => RunAsync(async () =>
            {
                status.Text = "正在读取消息…";
                var result = await chat.OpenMessageContextAsync(id, lifetime.Token);
                if (lifetime.IsCancellationRequested || !ReferenceEquals(chat, owner._chat))
                {
                    return;
                }

                if (result is null)
                {
                    status.Text = "原消息不可用";
                    return;
                }

                dialog.Close();
                // The scroll is posted at Background priority after the dialog closes, and the
                // chat is checked again when the post runs because it may have changed by then.
                Dispatcher.UIThread.Post(() =>
                {
                    if (ReferenceEquals(chat, owner._chat))
                    {
                        owner.ScrollToNotificationMessage(result);
                    }
                }, DispatcherPriority.Background);
            });

        public Task OpenLocalResultAsync(E2ESearchHit hit)
            => RunAsync(async () =>
            {
                status.Text = "正在定位消息…";
                // A null result means the hit is not among the messages already loaded in the
                // chat.
                var result = await chat.LocateE2EMessageAsync(hit.ConversationId, hit.Seq, lifetime.Token);
                if (lifetime.IsCancellationRequested || !ReferenceEquals(chat, owner._chat))
                {
                    return;
                }

                if (result is null)
                {
                    status.Text = "这条消息不在已加载的聊天记录里，请向上滚动加载更早的消息后再试";
                    return;
                }

                dialog.Close();
                Dispatcher.UIThread.Post(() =>
                {
                    if (ReferenceEquals(chat, owner._chat))
                    {
                        owner.ScrollToNotificationMessage(result);
                    }
                }, DispatcherPriority.Background);
            });

        /// <summary>
        /// Rebuilds every row from the accumulated list of the current mode, and shows Next only
        /// when more pages remain.
        /// </summary>
        public void Render()
        {
            rows.Children.Clear();
            if (local)
            {
                next.IsVisible = localNext is not null;
                status.Text = localShown.Count == 0 && query.Length > 0 ? "本机没有匹配的消息" : "";
                foreach (var hit in localShown)
                {
                    var button = new Button { Content = LocalHitText(hit, senderName), HorizontalAlignment = HorizontalAlignment.Stretch };
                    button.Click += async (_, _) => await OpenLocalResultAsync(hit);
                    rows.Children.Add(button);
                }
                return;
            }
            next.IsVisible = !string.IsNullOrEmpty(cursor);
            // An empty result that still has a cursor means only part of the history was scanned.
            // For example, an empty first page with cursor "abc" shows the scanned-range text.
            status.Text = matches.Count == 0 && query.Length > 0
                ? next.IsVisible ? "已扫描范围内无匹配消息" : "没有匹配消息"
                : "";
            foreach (var item in matches)
            {
                var button = new Button
                {
                    Content = RecordText(item, chat.ConversationApi.TimestampsUtc),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                button.Click += async (_, _) => await OpenResultAsync(item.MsgId);
                rows.Children.Add(button);
            }
        }

        /// <summary>
        /// A new search trims the box text, stores every local hit and resets paging to offset 0.
        /// Both a new search and an append then take the next page from the stored hits.
        /// </summary>
        public async Task RunLocalSearchAsync(bool append)
        {
            if (!append)
            {
                var term = input.Text?.Trim() ?? "";
                if (term.Length == 0)
                {
                    return;
                }
                status.Text = "正在搜索本机记录…";
                senderName ??= await chat.E2ESenderNamesAsync();
                // A dialog closed meanwhile has disposed its lifetime, so Token is not read then.
                if (lifetime.IsCancellationRequested)
                {
                    return;
                }
                localHits = await chat.SearchLocalAsync(term, lifetime.Token);
                if (lifetime.IsCancellationRequested)
                {
                    return;
                }
                query = term;
                localShown.Clear();
                localNext = 0;
            }
            // Appending after the last page, when localNext is null, does nothing.
            if (localNext is not int offset)
            {
                return;
            }
            var page = E2ELocalSearch.Page(localHits, offset, E2ELocalSearch.PageSize);
            localShown.AddRange(page.Items);
            localNext = page.NextOffset;
            Render();
            // Only a new search jumps back to the top; appended pages keep the current scroll
            // position.
            if (!append)
            {
                scroll.ScrollToHome();
            }
        }

        /// <summary>
        /// A new search first asks the chat whether to search locally and calls SetMode with the
        /// answer. An append keeps the current mode.
        /// </summary>
        public Task RunSearchAsync(bool append)
            => RunAsync(async () =>
            {
                if (!append)
                {
                    if (string.IsNullOrWhiteSpace(input.Text))
                    {
                        return;
                    }
                    bool isLocal = await chat.PrepareLocalSearchAsync();
                    SetMode(isLocal);
                    if (lifetime.IsCancellationRequested || !ReferenceEquals(chat, owner._chat))
                    {
                        return;
                    }
                }
                if (local)
                {
                    await RunLocalSearchAsync(append);
                    return;
                }
                // An append reuses the stored query, not the box text, so an edited box does not
                // get paired with an old cursor.
                var term = append ? query : input.Text?.Trim() ?? "";
                if (term.Length == 0)
                {
                    return;
                }
                // The first page is requested with a null cursor.
                var result = await chat.ConversationApi.SearchMessagesAsync(
                    chat.TalkMode, chat.ToFromId, term, append ? cursor : null, lifetime.Token);
                query = term;
                cursor = result.CursorToken;
                // A new search replaces the earlier matches, while an append adds to them.
                if (!append)
                {
                    matches.Clear();
                }
                matches.AddRange(result.Items);
                Render();
                if (!append)
                {
                    scroll.ScrollToHome();
                }
            });

        public async void OnSearchClick(object? sender, RoutedEventArgs e)
        {
            await RunSearchAsync(false);
        }

        public async void OnInputKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marking the key as handled keeps Enter from being processed further after it starts
            // the search.
            e.Handled = true;
            await RunSearchAsync(false);
        }

        public async void OnNextClick(object? sender, RoutedEventArgs e)
        {
            await RunSearchAsync(true);
        }

        public void FocusInputOnOpened(object? sender, EventArgs e)
        {
            input.Focus();
        }
    }
}
