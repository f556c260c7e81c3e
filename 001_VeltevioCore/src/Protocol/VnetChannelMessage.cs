namespace Veltevio.Core.Protocol;

/// <summary>
/// One message of the "vnet" channel; Type is one of VnetChannelMessageTypeNames. Payload holds a
/// Base64 datagram or the address to ping, Subnets the host's announced subnets and RoundTripMs
/// the measured ping time.
/// </summary>
public sealed record VnetChannelMessage(
    string Type,
    string? MessageId = null,
    string? Payload = null,
    string? TargetId = null,
    string[]? Subnets = null,
    bool Success = true,
    int RoundTripMs = 0,
    string? Error = null);

public static class VnetChannelMessageTypeNames
{
    public const string SubnetsAnnounce = "subnets_announce";
    public const string Datagram = "datagram";
    public const string PingRequest = "ping_req";
    public const string PingResponse = "ping_res";
}
