using Veltevio.Core.Tunnel;

namespace Veltevio.Core.Vpn;

/// <summary>
/// Bridge into a virtual TCP stack or gateway pipe.
/// </summary>
public interface IVirtualPlcRemoteBackend
{
    /// <summary>Returns true if a probe to <paramref name="targetIp"/> succeeds.</summary>
    Task<bool> PingRemoteHostAsync(string targetIp, CancellationToken ct);

    /// <summary>
    /// Opens bytes toward <paramref name="targetIp"/>:<paramref name="targetPort"/>; inbound bytes call
    /// <paramref name="onRemoteDataAsync"/> until <paramref name="onRemoteClosed"/>.
    /// </summary>
    Task<IVirtualTunnelPipe> ConnectRemoteTcpAsync(
        string targetIp,
        int targetPort,
        Func<byte[], Task> onRemoteDataAsync,
        Action onRemoteClosed,
        CancellationToken ct);
}
