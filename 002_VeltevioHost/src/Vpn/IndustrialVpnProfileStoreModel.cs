/*
 * Groups one tunnel's key pair, interface address, peer key, endpoint, allowed IPs and keepalive
 * into a single record.
 */
namespace Veltevio.Host.Vpn;

/// <summary>
/// Record equality compares AllowedIPs by array reference, not by element contents.
/// </summary>
public sealed record IndustrialVpnProfileStoreModel(
    string TunnelName,
    string PrivateKey,
    string PublicKey,
    string InterfaceAddress,
    string PeerPublicKey,
    string Endpoint,
    string[] AllowedIPs,
    int PersistentKeepalive
);
