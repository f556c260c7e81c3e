/*
 * Defines which session features are allowed, as immutable flags that all default to true, plus
 * the JSON-persisted unattended-access settings that carry a password hash and their own
 * permission set.
 */
using System;

namespace Veltevio.Core.Security;

public sealed record SessionPermissions
{
    public bool AllowInput { get; init; } = true;
    public bool AllowClipboard { get; init; } = true;
    public bool AllowFileTransfer { get; init; } = true;
    public bool AllowChat { get; init; } = true;
    public bool AllowTcpTunnel { get; init; } = true;
    public bool AllowAudio { get; init; } = true;
    public bool AllowAnnotations { get; init; } = true;
    public bool AllowPrivacyScreen { get; init; } = true;

    /// <summary>
    /// Each access returns a new instance with every feature allowed.
    /// </summary>
    public static SessionPermissions DefaultInteractive => new();

    /// <summary>
    /// Allows only file transfer and chat and switches every other feature off.
    /// </summary>
    public static SessionPermissions FileManagerOnly => new()
    {
        AllowInput = false,
        AllowClipboard = false,
        AllowFileTransfer = true,
        AllowChat = true,
        AllowTcpTunnel = false,
        AllowAudio = false,
        AllowAnnotations = false,
        AllowPrivacyScreen = false
    };
}

public sealed class UnattendedAccessModel
{
    public bool Enabled { get; set; }
    public string SaltBase64 { get; set; } = string.Empty;
    public string HashBase64 { get; set; } = string.Empty;
    /// <summary>
    /// Matches the count UnattendedAuthManager hashes with; the stored value is the one used when
    /// verifying.
    /// </summary>
    public int Iterations { get; set; } = 100_000;
    public SessionPermissions Permissions { get; set; } = new()
    {
        AllowInput = true,
        AllowClipboard = true,
        AllowFileTransfer = true,
        AllowChat = true,
        AllowTcpTunnel = true,
        AllowAudio = true,
        AllowAnnotations = true,
        AllowPrivacyScreen = true
    };
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
