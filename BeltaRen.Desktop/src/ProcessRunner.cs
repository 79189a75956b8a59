/*
 * Locates and runs external command-line tools for the keyring providers. RunAsync feeds optional
 * stdin and collects stdout and stderr. It reports a start failure as exit code -1 instead of
 * throwing, and turns a hang past 30 seconds into a SecureStorageUnavailableException.
 */
using System.Diagnostics;

namespace BeltaRen.Desktop;

internal static class ProcessRunner
{
    public static string? FindOnPath(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // Directories are tried in PATH order; with /usr/local/bin:/usr/bin, the first one that
        // holds the file wins. Only the file's existence is checked.
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    public static async Task<Result> RunAsync(string fileName, IEnumerable<string> args, string? stdin, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }

        Process? p;
        try
        {
            p = Process.Start(psi);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            return new Result(-1, "", e.Message);
        }

        if (p is null)
        {
            return new Result(-1, "", "process did not start");
        }

        using (p)
        {
            // Both output streams are read before stdin is written, so a child that fills an
            // output pipe cannot block while this side is still writing.
            var stdout = p.StandardOutput.ReadToEndAsync(ct);
            var stderr = p.StandardError.ReadToEndAsync(ct);
            if (stdin is not null)
            {
                await p.StandardInput.WriteAsync(stdin.AsMemory(), ct).ConfigureAwait(false);
            }
            // Closing stdin gives the child end-of-input even when nothing was sent.
            p.StandardInput.Close();

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                await p.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                // A cancellation from the caller propagates as is; only the 30-second timeout is
                // reported as unavailable storage.
                ct.ThrowIfCancellationRequested();
                throw new SecureStorageUnavailableException(Path.GetFileName(fileName) + " did not respond (is the keyring locked?).");
            }

            return new Result(p.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
        }
    }

    internal readonly record struct Result(int ExitCode, string StdOut, string StdErr);
}
