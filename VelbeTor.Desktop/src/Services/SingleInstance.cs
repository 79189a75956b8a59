/*
 * Keeps one running copy per user and data directory. The constructor tries to open a lock file
 * with no sharing; if that succeeds, this copy is first and listens on a named pipe. Later copies
 * call ForwardActivation to write one line to that pipe. ListenAsync serves one connection at a
 * time in a loop until Dispose cancels it. Both listen methods share that single loop, and each
 * sets its own callback.
 */
using System.IO.Pipes;

namespace VelbeTor.Desktop.Services;

/// <summary>每个用户（及每个 DALDARA_INSTANCE）只运行一份。第一份独占本机目录里的锁文件并在命名管道上收听；
/// 之后的启动把「激活」或通知目标转发给它后退出。锁随进程结束（包括崩溃）自动释放。</summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>A line that is not a notification URI only brings the running copy forward.</summary>
    private const string Activate = "activate";

    /// <summary>
    /// Built from the user name and the data directory's folder name, so copies with different data
    /// directories get separate pipes.
    /// </summary>
    private readonly string _name =
        "DaldaRa." + Environment.UserName + "." + Path.GetFileName(AppInfo.DataDirectory);
    private readonly FileStream? _lock;
    private readonly CancellationTokenSource _stop = new();
    private Action? _onActivated;
    private Action<NotificationTarget>? _onTarget;
    private Task? _listening;

    public SingleInstance()
    {
        try
        {
            _lock = new FileStream(Path.Combine(AppInfo.LocalDirectory, "instance.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Another copy holds the lock.
        }
    }

    public bool IsFirstInstance => _lock != null;

    /// <summary>交给已在运行的那一份：打开指定会话，target 为 null 时只把窗口带到前台。运行的那份没回应时静默放弃。</summary>
    internal void ForwardActivation(NotificationTarget? target)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _name, PipeDirection.Out);
            // Waits at most three seconds; a timeout is logged, not thrown.
            pipe.Connect(TimeSpan.FromSeconds(3));
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(target?.ToUri() ?? Activate);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            AppLog.Error("forward activation", ex);
        }
    }

    public void ListenForActivation(Action onActivated)
    {
        _onActivated = onActivated;
        // The ??= makes a second listen call only swap the callback instead of starting another
        // loop.
        _listening ??= ListenAsync();
    }

    /// <summary>收听转发来的通知目标；返回的任务在 Dispose 时结束。</summary>
    internal Task ListenForNotificationsAsync(Action<NotificationTarget> onTarget)
    {
        _onTarget = onTarget;
        return _listening ??= ListenAsync();
    }

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // A new single-instance server is created for each connection, because each one is
                // disposed after reading one line; CurrentUserOnly limits clients to the same
                // user.
                await using var pipe = new NamedPipeServerStream(_name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                using var reader = new StreamReader(pipe);
                var line = await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false);
                // Only a well-formed notification URI opens a chat; anything else just activates.
                if (NotificationTarget.Parse(line) is { } target && _onTarget is { } onTarget) onTarget(target);
                else _onActivated?.Invoke();
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (IOException ex)
            {
                AppLog.Error("single instance pipe", ex);
                // A pause keeps a pipe that keeps failing from spinning this loop.
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        // Cancelling ends the pending pipe wait, and releasing the lock file lets the next launch
        // become the first copy.
        _stop.Cancel();
        _lock?.Dispose();
    }
}
