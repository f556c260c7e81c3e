/*
 * Offers a session's candidate endpoints, tagged with a nonce and a Unix-millisecond timestamp.
 */
using Veltevio.Core.Transport;

namespace Veltevio.Core.Protocol;

public sealed record P2pCandidateOfferMessage(
    string SessionNonce,
    P2pEndpointCandidate[] Candidates,
    long TimestampUnixMs);
