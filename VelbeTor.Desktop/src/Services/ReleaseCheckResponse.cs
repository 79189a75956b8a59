/*
 * Carries an optional release manifest, which may be null, with a download path that defaults to
 * empty.
 */
namespace VelbeTor.Desktop.Services;

public sealed class ReleaseCheckResponse
{
    public ReleaseManifest? Manifest { get; set; }

    public string DownloadPath { get; set; } = "";
}
