namespace Veltevio.Host.Vpn;

/// <summary>
/// Safe adapter state exposed to the WebView UI.
/// </summary>
public sealed record VirtualNicStatusDto(
    bool AdapterInstalled,
    string AdapterName,
    string NetCfgInstanceId,
    bool Active,
    string? BoundSessionId,
    string? RemoteSubnetCidr,
    string? AssignedLocalIp,
    int ActiveTcpFlows,
    long ReceivedBytes,
    long SentBytes,
    string StatusMessage);

/// <summary>
/// Identifies the generated Wintun interface when Windows permits that information.
/// </summary>
/// <param name="NetCfgInstanceId">
/// NetCfg instance ID. This is the most descriptive value and may be empty if Windows cannot be queried.
/// </param>
/// <param name="DeviceInstanceId">
/// PnP device instance ID. Fallback identity if NetCfg is unavailable.
/// </param>
/// <param name="AdapterName">
/// Last observed NIC device name, used only for display.
/// </param>
public sealed record StoredVirtualNicIdentity(
    string? NetCfgInstanceId,
    string? DeviceInstanceId,
    string AdapterName);
