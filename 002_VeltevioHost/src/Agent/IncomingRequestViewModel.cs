/*
 * Holds one viewer's pending access request until the user decides: the viewer's identity, the
 * requested mode and the request ID are fixed at creation, and chat messages are added to the list
 * over time.
 */
using System;
using System.Collections.Generic;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;

namespace Veltevio.Host.Agent;

/// <summary>
/// Modello di una richiesta d'accesso in attesa di decisione dell'utente.
/// </summary>
public sealed class IncomingRequestViewModel
{
    public required string RequestId { get; init; }
    public required string ViewerId { get; init; }
    public required string ViewerFormattedId { get; init; }
    public required string ViewerAlias { get; init; }
    public required string ViewerDisplayName { get; init; }
    public required string ViewerFingerprint { get; init; }
    public required string RequestedMode { get; init; }
    /// <summary>
    /// This is the only settable property, so the proposed permissions can be replaced while the
    /// request waits.
    /// </summary>
    public required SessionPermissions ProposedPermissions { get; set; }
    public List<ChatWireMessage> Messages { get; } = new();
    public DateTimeOffset ReceivedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
