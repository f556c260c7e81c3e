namespace Veltevio.Host.Bridge;

public sealed partial class LocalUiServer : IAsyncDisposable
{
    private sealed partial record StartTunnelDto;

    /// <summary>
    /// Request body that identifies the tunnel to stop by its TunnelId.
    /// </summary>
    private sealed record StopTunnelDto(string TunnelId);

    private sealed record InstallServiceDto(bool CreateDesktopShortcut = true, string? UnattendedPassword = null);

    private sealed record DropUploadDto(string SessionId, string FileName, string ContentBase64, string DestinationDirectory = "@desktop");

    /// <summary>
    /// ProtocolHint defaults to "tcp" when omitted; the ports are plain ints with no range check
    /// here.
    /// </summary>
    private sealed record UpsertTunnelPresetDto(string PresetId, string Name, string TargetDeskId, int LocalPort, string RemoteHost, int RemotePort, string ProtocolHint = "tcp");

    private sealed record UpdateAuditNotesDto(string AuditId, string Notes, string? Folder = null);

    private sealed record ConfigureTeamVaultDto(string VaultName, string Passphrase, bool ShareSavedPasswords = true);
}
