/*
 * Points to a stored blob with the key, prefix and size Open takes.
 */
namespace VelbeTor.Desktop.Services.E2E;

public sealed record E2EHistoryRef(string BlobId, string Key, string Prefix, long Size);
