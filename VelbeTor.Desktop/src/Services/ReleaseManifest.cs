/*
 * Holds one release's metadata as settable properties; every string defaults to empty and every
 * number to zero, so a field left unset never reads as null.
 */
namespace VelbeTor.Desktop.Services;

public sealed class ReleaseManifest
{
    public string App { get; set; } = "";

    public string Platform { get; set; } = "";

    public string Channel { get; set; } = "";

    public long VersionCode { get; set; }

    public string VersionName { get; set; } = "";

    public string File { get; set; } = "";

    public string Sha256 { get; set; } = "";

    /// <summary>
    /// A long, so sizes above the 2 GB limit of an int fit without overflow.
    /// </summary>
    public long Size { get; set; }

    public long MinVersionCode { get; set; }

    public string Notes { get; set; } = "";

    public string PublishedAt { get; set; } = "";

    public string KeyId { get; set; } = "";

    public string Signature { get; set; } = "";
}
