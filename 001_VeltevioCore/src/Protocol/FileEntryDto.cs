namespace Veltevio.Core.Protocol;

/// <summary>
/// One entry of a folder listing: a file, a folder, or a drive root when IsDrive is set.
/// </summary>
public sealed record FileEntryDto(
    string Name,
    string FullPath,
    bool IsDirectory,
    bool IsDrive);
