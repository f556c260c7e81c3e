/*
 * Immutable named preset that pairs a local port with a remote host and port.
 */
namespace Veltevio.Core.Storage;

public sealed record SavedTunnelPreset(
    string PresetId,
    string Name,
    string TargetDeskId,
    int LocalPort,
    string RemoteHost,
    int RemotePort,
    string ProtocolHint,
    long UpdatedAtUnixMs);
