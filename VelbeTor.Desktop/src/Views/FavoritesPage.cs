/*
 * Shows a searchable, paged list of favorited messages, with buttons to jump to each original
 * message, to unfavorite it, and to undo the last unfavorite. Every network action goes through
 * RunAsync, which allows one run at a time, disables the controls while it runs, and passes the
 * token of a cancellation source that exists only while the control is attached to the visual
 * tree. The loaded items, the active query and the paging cursor live in fields, and Render
 * rebuilds every row from them after each change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;

namespace VelbeTor.Desktop.Views;

public sealed class FavoritesPage : UserControl
{
    private readonly ApiClient _api;
    private readonly Func<MessageFavorite, Task> _locate;
    private readonly TextBox _query = new()
    {
        Watermark = "搜索收藏的消息",
        MaxLength = 80
    };
    private readonly Button _search = new() { Content = "搜索" };
    private readonly Button _more = new() { Content = "加载更多" };
    private readonly Button _undo = new() { Content = "撤销取消" };
    private readonly TextBlock _status = new();
    private readonly StackPanel _rows = new() { Spacing = 10 };
    private readonly List<MessageFavorite> _items = [];
    /// <summary>
    /// Created on attach, then cancelled, disposed and nulled on detach; while it is null, RunAsync
    /// does nothing.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Holds the most recently unfavorited item; the undo button is shown only while it is
    /// Available.
    /// </summary>
    private MessageFavorite? _removed;
    private string _currentQuery = "";
    /// <summary>
    /// The server's paging cursor: empty means there are no further pages, which also hides the
    /// load-more button.
    /// </summary>
    private string _cursor = "";
    private bool _busy;

    public FavoritesPage(ApiClient api, Func<MessageFavorite, Task> locate)
    {
        _api = api;
        _locate = locate;
        _query.KeyDown += async (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Return) return;
            e.Handled = true;
            await LoadAsync();
        };
        _search.Click += async (_, _) => await LoadAsync();
        _more.Click += async (_, _) => await LoadAsync(true);
        _undo.Click += async (_, _) => await UndoAsync();

        var shell = new Grid { RowDefinitions = new("Auto,*,Auto") };
        shell.Children.Add(new StackPanel { Spacing = 10, Children = { _query, _search } });

        var scroll = new ScrollViewer { Content = _rows };
        Grid.SetRow(scroll, 1);
        shell.Children.Add(scroll);

        var footer = new StackPanel { Spacing = 10, Children = { _status, _more, _undo } };
        Grid.SetRow(footer, 2);
        shell.Children.Add(footer);

        Content = shell;
        AttachedToVisualTree += async (_, _) =>
        {
            _lifetime = new CancellationTokenSource();
            await LoadAsync();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _lifetime?.Cancel();
            _lifetime?.Dispose();
            _lifetime = null;
            // The finally block in RunAsync skips resetting _busy once the source it started with
            // is gone, so the flag is cleared here instead.
            _busy = false;
        };
    }

    private async Task RunAsync(Func<CancellationToken, Task> operation)
    {
        if (_busy || _lifetime is not { } lifetime) return;
        _busy = true;
        _rows.IsEnabled = _search.IsEnabled = _more.IsEnabled = _undo.IsEnabled = false;
        try { await operation(lifetime.Token); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (ApiException ex) { if (!lifetime.IsCancellationRequested) _status.Text = ex.Message; }
        finally
        {
            // Only a run whose source is still current restores state, so a run from before a
            // detach cannot re-enable controls or clear _busy for a run started after reattaching.
            if (ReferenceEquals(_lifetime, lifetime))
            {
                _busy = false;
                _rows.IsEnabled = _search.IsEnabled = _more.IsEnabled = _undo.IsEnabled = true;
            }
        }
    }

    private Task LoadAsync(bool append = false) => RunAsync(async ct =>
    {
        _status.Text = "正在读取收藏…";
        await ReadAsync(append, ct);
    });

    private async Task ReadAsync(bool append, CancellationToken ct)
    {
        // Appending reuses the query that loaded the first page, so later pages follow the same
        // search even if the box text has changed since; a fresh load trims the box text and
        // treats null as empty.
        var query = append ? _currentQuery : _query.Text?.Trim() ?? "";
        var page = await _api.ListFavoritesAsync(query, append ? _cursor : "", ct);
        // This check follows the await so that a detach during the request leaves the query,
        // cursor and items untouched.
        ct.ThrowIfCancellationRequested();
        _currentQuery = query;
        _cursor = page.Cursor;
        if (!append) _items.Clear();
        _items.AddRange(page.Items);
        Render();
    }

    private void Render()
    {
        _rows.Children.Clear();
        _more.IsVisible = _cursor.Length > 0;
        _more.Content = _currentQuery.Length == 0 ? "加载更多" : "继续搜索";
        _undo.IsVisible = _removed?.Available == true;
        // The unfavorite notice wins over the empty messages; for example, with no items, no
        // cursor and query "abc", the status reads the no-match text.
        _status.Text = _removed is not null
            ? "已取消收藏"
            : _items.Count == 0 && !_more.IsVisible
                ? _currentQuery.Length == 0 ? "还没有收藏的消息" : "没有匹配的收藏"
                : "";

        foreach (var item in _items)
        {
            var meta = string.Join(" · ", new[]
            {
                item.Conversation,
                item.Sender,
                MessageText.MessageDateTime(item.SavedAt, _api.TimestampsUtc)
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
            var text = new StackPanel
            {
                Margin = new Thickness(0, 0, 16, 0),
                Spacing = 5,
                Children =
                {
                    new TextBlock { Classes = { "caption", "secondary" }, Text = meta, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = item.Preview, TextWrapping = TextWrapping.Wrap }
                }
            };
            var locate = new Button { Content = "定位原消息", IsVisible = item.Available, Classes = { "soft", "sm" } };
            // Locating also goes through RunAsync so it is blocked while another operation runs;
            // the token is not passed on.
            locate.Click += async (_, _) => await RunAsync(_ => _locate(item));
            var remove = new Button { Content = "取消收藏", Classes = { "ghost", "sm" } };
            remove.Click += async (_, _) => await RunAsync(async ct =>
            {
                await _api.SetFavoriteAsync(item.TalkMode, item.ToFromId, item.MsgId, false, ct);
                ct.ThrowIfCancellationRequested();
                // Only the local list changes, so the cursor and any pages already loaded are
                // kept.
                _items.Remove(item);
                _removed = item;
                Render();
            });
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { locate, remove } };

            var grid = new Grid { Margin = new Thickness(0, 8), ColumnDefinitions = new("*,Auto") };
            grid.Children.Add(text);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            _rows.Children.Add(grid);
        }
    }

    private Task UndoAsync() => RunAsync(async ct =>
    {
        var removed = _removed;
        if (removed is not { Available: true }) return;
        await _api.SetFavoriteAsync(removed.TalkMode, removed.ToFromId, removed.MsgId, true, ct);
        ct.ThrowIfCancellationRequested();
        _removed = null;
        // After restoring, the list reloads from the first page using the current search box text,
        // and the cursor resets.
        await ReadAsync(false, ct);
    });
}
