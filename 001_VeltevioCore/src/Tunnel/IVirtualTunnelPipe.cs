namespace Veltevio.Core.Tunnel;

/// <summary>
/// Remote half of a tunneled TCP path.
/// </summary>
public interface IVirtualTunnelPipe : IAsyncDisposable
{
    string ConnectionId { get; }

    /// <summary>
    /// Sends bytes toward the remote end of this tunneled connection; cancellable.
    /// </summary>
    Task SendToRemoteAsync(ReadOnlyMemory<byte> payload, CancellationToken ct = default);
}
