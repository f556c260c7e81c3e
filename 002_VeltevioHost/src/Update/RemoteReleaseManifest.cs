/*
 * Holds the description of one published release: product, channel, version and platform, plus
 * three package variants with their download location, byte size and SHA-256 each. Version,
 * DownloadUrl and Sha256 start empty.
 */
using System;

namespace Veltevio.Host.Update;

public sealed class RemoteReleaseManifest
{
    public string Product { get; set; } = "Veltevio";
    public string Channel { get; set; } = "stable";
    public string Version { get; set; } = string.Empty;
    public string Platform { get; set; } = "win-x64";
    public string FileName { get; set; } = "Veltevio-Setup-x64.exe";
    public string DownloadUrl { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    /// <summary>
    /// The slim and portable variants are optional, so their names, URLs and hashes may stay null,
    /// and their sizes stay zero when not set.
    /// </summary>
    public string? SlimFileName { get; set; }
    public string? SlimDownloadUrl { get; set; }
    public long SlimFileSize { get; set; }
    public string? SlimSha256 { get; set; }
    public string? PortableUrl { get; set; }
    public long PortableFileSize { get; set; }
    public string? PortableSha256 { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? PublishedAt { get; set; }
}
