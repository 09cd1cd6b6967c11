/*
 * Keeps a lock-guarded list of attached peers with their device ids, plus a settable callback that
 * supplies key bytes; attaching the same peer twice stores it twice.
 */
namespace Torveto.Services.Sync;

/// <summary>同步与采集共用的事件总线：端到端密钥由 EncryptionKeyResolver 提供，对端设备挂在这里。</summary>
public sealed class EventBus
{
    private readonly List<(SyncPeer Peer, string DeviceId)> _peers = new();

    public Func<byte[]>? EncryptionKeyResolver { get; set; }

    public void AttachPeer(SyncPeer peer, string deviceId)
    {
        lock (_peers) _peers.Add((peer, deviceId));
    }
}

/// <summary>一个可连接的对端（其他设备或外部代理）；未配置时不挂到总线上。</summary>
public sealed class SyncPeer
{
    public bool IsConfigured { get; init; }
}
