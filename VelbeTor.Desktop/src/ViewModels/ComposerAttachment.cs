using VelbeTor.Desktop.Models;
using VelbeTor.Desktop.Services;
using Avalonia;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace VelbeTor.Desktop.ViewModels;

/// <summary>
/// Composer staging item. An image gets a preview bitmap decoded to 80 pixels wide,
/// freed when the attachment is disposed; a temporary copy is deleted then as well.
/// </summary>
public sealed class ComposerAttachment : IDisposable
{
    private readonly bool _temporary;

    internal ComposerAttachment(FileInfo file, bool isImage, bool temporary)
    {
        // Each instance gets its own 32-digit id, so staging one file twice yields two distinct
        // uploads.
        RequestId = Guid.NewGuid().ToString("N");
        Path = file.FullName;
        Name = file.Name;
        // Size is read once at staging, so later edits to the file do not change the label.
        Size = file.Length;
        IsImage = isImage;
        _temporary = temporary;
        if (!isImage)
        {
            return;
        }

        try
        {
            using var stream = file.OpenRead();
            // Any of the listed decode failures leaves Preview null, so the image still stages as
            // a plain pill; other exception types propagate out of the constructor.
            Preview = Bitmap.DecodeToWidth(stream, 80, BitmapInterpolationMode.HighQuality);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException
            or InvalidOperationException or NotSupportedException)
        {
            // no preview
        }
    }

    /// <summary>File name shown in the tray.</summary>
    public string Name { get; }

    /// <summary>Decoded thumbnail — only for images; null for files.</summary>
    public Bitmap? Preview { get; }

    /// <summary>Pill meta line — human-readable size.</summary>
    public string SizeLabel =>
        Size < 1024L * 1024
            ? Size < 1024 ? $"{Size} B" : $"{Size / 1024.0:0.#} KB"
            : $"{Size / (1024.0 * 1024.0):0.#} MB";

    internal string Path { get; }
    internal long Size { get; }
    internal bool IsImage { get; }

    /// <summary>Stable client id for the upload.</summary>
    internal string RequestId { get; }

    internal ImageBody? UploadedImage { get; set; }
    internal string? UploadId { get; set; }

    public void Dispose()
    {
        Preview?.Dispose();
        // Only temporary copies are deleted; a file picked from the user's disk is left in place.
        if (!_temporary)
        {
            return;
        }

        try
        {
            // Failures are logged, not rethrown, so Dispose never throws for a locked or already
            // protected copy.
            File.Delete(Path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("cleanup staged attachment", exception);
        }
    }
}

/// <summary>
/// A centered inline timeline notice for one conversation's E2EE state. A reset
/// notice shows a Resume action only while outgoing sends are paused.
/// </summary>
public sealed class E2ENoticeViewModel(string kind, string title, string text, bool paused)
{
    private bool _paused = paused;

    public string Kind { get; } = kind;
    public string Title { get; } = title;
    public string Text { get; } = text;

    /// <summary>The quiet informational kinds: a single muted line, no card rule.</summary>
    public bool IsLine => Kind is "device" or "revoked";

    /// <summary>
    /// A kind outside the four named ones sets none of the style flags.
    /// </summary>
    public bool IsWarning => Kind == "reset";
    public bool IsDanger => Kind == "mismatch";
    public bool ShowResume => IsWarning && _paused;
}
