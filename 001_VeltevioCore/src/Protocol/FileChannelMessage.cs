/*
 * One record shape serves directory listings, chunked transfers and results, selected by Op.
 */
namespace Veltevio.Core.Protocol;

/// <summary>
/// Success defaults to true, so a failure must set it explicitly.
/// </summary>
public sealed record FileChannelMessage(
    string Op,
    string RequestId,
    string? Path = null,
    string? FolderName = null,
    FileEntryDto[]? Entries = null,
    string? CurrentPath = null,
    string? ParentPath = null,
    string? TransferId = null,
    string? FileName = null,
    long TotalBytes = 0,
    int ChunkIndex = 0,
    string? ChunkBase64 = null,
    string? ExpectedSha256 = null,
    bool Success = true,
    string? Error = null);
