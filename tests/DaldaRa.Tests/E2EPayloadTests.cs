/*
 * Tests the E2E payload rules: a serialized payload parses back, damaged JSON parses to null, file
 * cipher sizes follow the chunk formula, and heads are compared for each participant. The shared
 * Id and Hash are placed into JSON literals through the "ID" placeholder, so each bad case breaks
 * one rule only.
 */
using System.Text;
using VelbeTor.Desktop.Services.E2E;

namespace DaldaRa.Tests;

public class E2EPayloadTests
{
    /// <summary>
    /// 32 characters, the length a valid id needs; the "abc" case fails on length alone.
    /// </summary>
    private static readonly string Id = new('a', 32);
    private static readonly string Hash = new('b', 64);

    private static E2EPayload? Parse(string json) => E2EPayloads.Parse(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void SerializedPayloadParsesBackWithHeads()
    {
        var sent = new E2EPayload { Id = Id, Type = "text", SentAt = 5, Text = "hi", Quote = new E2EQuote { Seq = 3, Preview = "q" } };
        var back = E2EPayloads.Parse(E2EPayloads.Serialize(sent))!;
        // V is read back as 1 and Heads is filled, though the sent payload set neither.
        Assert.Equal((1, "hi", 3L, "q"), (back.V, back.Text, back.Quote!.Seq, back.Quote.Preview));
        Assert.NotNull(back.Heads);
        // A text of MaxBytes characters pushes the encoded payload over the limit, so Serialize
        // throws.
        Assert.Throws<InvalidOperationException>(() =>
            E2EPayloads.Serialize(new E2EPayload { Id = Id, Type = "text", Text = new string('x', E2EPayloads.MaxBytes) }));
    }

    /// <summary>
    /// The file case declares cipher_size 100016, but CipherSize(100000) is 100032, so the mismatch
    /// alone drops it.
    /// </summary>
    [Theory]
    [InlineData("""{"v":2,"id":"ID","type":"text","text":"x"}""")]                 // unknown version
    [InlineData("""{"v":1,"id":"abc","type":"text","text":"x"}""")]                // id not 32 hex
    [InlineData("""{"v":1,"id":"ID","type":"sticker"}""")]                         // unknown type
    [InlineData("""{"v":1,"id":"ID","type":"text"}""")]                            // text without text
    [InlineData("""{"v":1,"id":"ID","type":"revoke","target_seq":0}""")]           // revoke without target
    [InlineData("""{"v":1,"id":"ID","type":"file","file":{"blob_id":"b","key":"k","prefix":"p","size":100000,"cipher_size":100016}}""")]
    [InlineData("not json")]
    public void DamagedPayloadsAreDropped(string json) => Assert.Null(Parse(json.Replace("ID", Id)));

    [Fact]
    public void FileSizesFollowTheChunkFormula()
    {
        // 100000 bytes span two 64 KiB chunks, each sealed with 16 extra bytes; an empty file is one chunk.
        Assert.Equal((100032L, 16L), (E2EPayloads.CipherSize(100000), E2EPayloads.CipherSize(0)));
        // Here cipher_size matches the formula, so this payload parses.
        var file = Parse("""{"v":1,"id":"ID","type":"file","file":{"blob_id":"b","key":"k","prefix":"p","size":100000,"cipher_size":100032,"name":"a.pdf"}}""".Replace("ID", Id));
        Assert.Equal("[文件] a.pdf", E2EPayloads.Preview(file!));
    }

    [Theory]
    [InlineData("5", 5, E2EPayloads.HeadsVerdict.Ok)]                 // same head as ours
    [InlineData("4", 5, E2EPayloads.HeadsVerdict.Ok)]                 // older than ours: not flagged
    [InlineData("6", 5, E2EPayloads.HeadsVerdict.NeedsRefresh)]       // newer: refresh first
    [InlineData("5x", 5, E2EPayloads.HeadsVerdict.Mismatch)]          // malformed
    public void HeadsAreComparedPerParticipant(string seq, long knownSeq, E2EPayloads.HeadsVerdict expected)
    {
        // Key "99" is not among participants [1, 2], so its garbage value never makes the verdict
        // Mismatch; uid 1 has no entry and no known head.
        var heads = new Dictionary<string, string> { ["2"] = seq + ":" + Hash, ["99"] = "garbage" };
        var (verdict, users) = E2EPayloads.CheckHeads(heads, [1, 2], uid => uid == 2 ? (knownSeq, Hash.ToUpperInvariant()) : null);
        Assert.Equal(expected, verdict);
        Assert.Equal(expected == E2EPayloads.HeadsVerdict.Ok ? [] : [2], users);
    }

    [Fact]
    public void SameSequenceWithAnotherHashOrANewerOneOnTheFinalCheckIsAMismatch()
    {
        Func<int, (long, string)?> known = _ => (5, Hash);
        Assert.Equal(E2EPayloads.HeadsVerdict.Mismatch,
            E2EPayloads.CheckHeads(new Dictionary<string, string> { ["2"] = "5:" + new string('c', 64) }, [2], known).Verdict);
        // With final set, a newer sequence counts as Mismatch rather than NeedsRefresh.
        Assert.Equal(E2EPayloads.HeadsVerdict.Mismatch,
            E2EPayloads.CheckHeads(new Dictionary<string, string> { ["2"] = "6:" + Hash }, [2], known, final: true).Verdict);
    }
}
