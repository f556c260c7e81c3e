namespace Veltevio.Core.Protocol;

/// <summary>
/// One message of the "tunnel" channel. Op is "open", "open_ack", "data" or "close"; DataBase64
/// carries the TCP bytes of a "data" message and Error the refusal text of a failed "open_ack".
/// </summary>
public sealed record TunnelChannelMessage(
    string Op,
    string ConnectionId,
    string? TargetHost = null,
    int TargetPort = 0,
    string? DataBase64 = null,
    bool Success = true,
    string? Error = null);
