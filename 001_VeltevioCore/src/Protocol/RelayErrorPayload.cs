/*
 * Immutable error record with a code and message; the related session id is optional and defaults
 * to null.
 */
namespace Veltevio.Core.Protocol;

public sealed record RelayErrorPayload(
    string Code,
    string Message,
    string? RelatedSessionId = null);
