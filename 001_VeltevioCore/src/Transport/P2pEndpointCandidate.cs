/*
 * Immutable record describing one endpoint candidate by address, port, kind string and priority,
 * with equality by value.
 */
namespace Veltevio.Core.Transport;

public sealed record P2pEndpointCandidate(
    string Address,
    int Port,
    string Kind,
    int Priority);
