/*
 * Plain mutable holder for two key strings, an alias and a display name, all empty by default,
 * plus a creation time set to the UTC moment of construction.
 */
using System;

namespace Veltevio.Core.Security;

public sealed class StoredIdentityModel
{
    public string PrivateKeyPkcs8Base64 { get; set; } = string.Empty;
    public string PublicKeySpkiBase64 { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
