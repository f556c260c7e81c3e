/*
 * An immutable record of update state at one moment: installed and latest version, the package's
 * location, size and hash, download progress, status text, and last check time.
 */
using System;

namespace Veltevio.Host.Update;

public sealed record UpdateStatusSnapshot(
    string CurrentVersion,
    string? LatestVersion,
    bool UpdateAvailable,
    string State,
    string? PackageKind,
    string? DownloadUrl,
    long FileSize,
    string? Sha256,
    string? ReleaseNotes,
    string? PublishedAt,
    int DownloadPercent,
    long DownloadedBytes,
    long TotalBytes,
    string StatusMessage,
    DateTimeOffset? LastCheckedUtc);
