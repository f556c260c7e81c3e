/*
 * Immutable snapshot of one transfer's ids, paths, byte counts, status, hash and error text.
 */
namespace Veltevio.Core.Files;

public sealed record FileTransferProgress(
    string TransferId,
    string SessionId,
    string Direction,
    string FileName,
    string SourcePath,
    string DestinationPath,
    long TransferredBytes,
    long TotalBytes,
    string Status,
    string Sha256,
    string Error);
