/*
 * Immutable record holding a target's alias, password and last-update time in Unix milliseconds.
 */
namespace Veltevio.Core.Storage;

public sealed record TeamSharedCredential(
    string TargetId,
    string Alias,
    string Password,
    long UpdatedAtUnixMs);
