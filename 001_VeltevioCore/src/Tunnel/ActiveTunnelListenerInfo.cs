/*
 * Immutable positional record holding one tunnel listener's local port, forwarding target and
 * traffic counters.
 */
namespace Veltevio.Core.Tunnel;

public sealed record ActiveTunnelListenerInfo(
    string TunnelId,
    string SessionId,
    int LocalPort,
    string TargetHost,
    int TargetPort,
    int ActiveConnections,
    long BytesTransferred);
