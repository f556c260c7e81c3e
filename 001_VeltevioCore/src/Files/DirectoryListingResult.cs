/*
 * Immutable directory listing result; record equality compares the Entries array by reference, not
 * by contents.
 */
using Veltevio.Core.Protocol;

namespace Veltevio.Core.Files;

public sealed record DirectoryListingResult(
    string CurrentPath,
    string ParentPath,
    FileEntryDto[] Entries);
