/*
 * Immutable records for end-to-end link offers and approvals, outgoing message delivery status,
 * and call keys.
 */
namespace VelbeTor.Desktop.Services.E2E;

public sealed record E2ELinkOffer(string Code, string MailboxId, string Public, string Private, string Commitment);
public sealed record E2ELinkApproval(string MailboxId, string KemOutput, string Ciphertext, string Sas);
/// <summary>Sender-side delivery diagnostic row.</summary>
public sealed record E2EOutgoing(string Id, int Peer, string Text, string Status, bool CanRetry, int Group = 0)
{
    /// <summary>
    /// Builds a new E2ETarget from Peer and Group on each access.
    /// </summary>
    public E2ETarget Target => new(Peer, Group);
}
public sealed record E2ECallKey(string Key, int KeyIndex);
