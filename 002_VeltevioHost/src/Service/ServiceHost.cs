/*
 * Immutable records carry a service's install and run state, a bridge's connection details, and
 * the outcome of a service operation.
 */
namespace Veltevio.Host.Service;

public sealed record ServiceStatusSnapshot(
    bool Installed,
    bool Running,
    string StartupType,
    string InstalledPath,
    bool IsServiceBacked);

public sealed record ServiceBridgeState(
    int Port,
    string Token,
    int Pid,
    string Id,
    string FormattedId,
    string Alias,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Only Ok must be given; the rest default to not cancelled, no message and no bridge.
/// </summary>
public sealed record ServiceOperationResult(
    bool Ok,
    bool Cancelled = false,
    string? Message = null,
    ServiceBridgeState? Bridge = null);
