/*
 * Value type naming where a message goes; Private leaves Group 0 and OfGroup leaves Peer 0.
 */
namespace VelbeTor.Desktop.Services.E2E;

/// <summary>发送目标：私聊对端，或群（Group &gt; 0 时按群）。按值比较。</summary>
public readonly record struct E2ETarget(int Peer, int Group = 0)
{
    public bool IsGroup => Group > 0;

    public static E2ETarget Private(int peer) => new(peer);

    public static E2ETarget OfGroup(int group) => new(0, group);
}
