/*
 * Declares private immutable positional records nested in the server class, each bundling the
 * fields for one operation such as tunnels, sessions, VPN, folders, file transfers, service
 * installation, presets, audit notes or a vault. Being records, two instances with equal field
 * values compare equal.
 */
using Veltevio.Core.Protocol;

namespace Veltevio.Host.Bridge;

public sealed partial class LocalUiServer : IAsyncDisposable
{
    private sealed record StartTunnelDto(string SessionId, int LocalPort, string? TargetHost, int TargetPort);

    private sealed record SessionToggleDto(string SessionId, bool Enabled);
    /// <summary>
    /// The annotation type comes from the Core.Protocol namespace imported above.
    /// </summary>
    private sealed record UiSessionAnnotationPacket(string SessionId, AnnotationChannelMessage Annotation);
    private sealed record ConnectVpnReqDto(string? InterfaceAddress, string? PeerPublicKey, string? Endpoint, string[]? AllowedIPs, string? RawConfig);
    private sealed record ActivateVnicDto(string SessionId, string RemoteSubnet);
    private sealed record MkdirDto(string? ParentPath, string? FolderName);
    private sealed record RemoteMkdirDto(string SessionId, string? ParentPath, string? FolderName);
    private sealed record FileTransferReqDto(string SessionId, string? SourcePath, string? DestinationDirectory, bool IsDirectory);
    private sealed record DropUploadTriggerDto(string SessionId, List<string>? Paths, string? TargetRemotePath);

    private sealed record StopTunnelDto(string TunnelId);

    /// <summary>
    /// Both parameters have defaults, so a constructor call with no arguments gives true and null.
    /// </summary>
    private sealed record InstallServiceDto(bool CreateDesktopShortcut = true, string? UnattendedPassword = null);

    private sealed record DropUploadDto(string SessionId, string FileName, string ContentBase64, string DestinationDirectory = "@desktop");

    /// <summary>
    /// ProtocolHint falls back to "tcp" when not supplied; the ports are plain ints with no range
    /// check here.
    /// </summary>
    private sealed record UpsertTunnelPresetDto(string PresetId, string Name, string TargetDeskId, int LocalPort, string RemoteHost, int RemotePort, string ProtocolHint = "tcp");

    private sealed record UpdateAuditNotesDto(string AuditId, string Notes, string? Folder = null);

    /// <summary>
    /// Only the sharing flag has a default (true).
    /// </summary>
    private sealed record ConfigureTeamVaultDto(string VaultName, string Passphrase, bool ShareSavedPasswords = true);
}
