using System;
using System.Text.Json;
namespace Veltevio.Core.Storage;

/// <summary>
/// An entry in the local list of recently connected sessions.
/// </summary>
public sealed record RecentSessionEntry(
string Id,
string FormattedId,
string Alias,
string DisplayName,
DateTimeOffset LastConnectedUtc,
int DurationSeconds,
string ThumbnailDataUrl,
string? MacAddress = null,
string? LastIpAddress = null
);
