/*
 * Declares private immutable records nested in LocalUiServer, each pairing a session, request,
 * recording or target identifier with the values that go with it.
 */
using System;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;

namespace Veltevio.Host.Bridge;

public sealed partial class LocalUiServer : IAsyncDisposable
{
    private sealed record SaveRemoteCredentialDto(string Target, string Alias, string Password);
    private sealed record ForgetRemoteCredentialDto(string Target);
    private sealed record RequestIdDto(string RequestId);
    private sealed record RecordingIdDto(string RecordingId);
    private sealed record SessionIdDto(string SessionId);
    /// <summary>
    /// ExplicitManual defaults to false, so callers that construct this with only a session id get
    /// false.
    /// </summary>
    private sealed record ClipboardPushDto(string SessionId, bool ExplicitManual = false);
    private sealed record IncomingPermDto(string RequestId, SessionPermissions Permissions);
    /// <summary>
    /// Same fields as IncomingPermDto plus the Approve flag.
    /// </summary>
    private sealed record IncomingRespondDto(string RequestId, bool Approve, SessionPermissions Permissions);
    private sealed record SessionPermDto(string SessionId, SessionPermissions Permissions);
    /// <summary>
    /// MonitorIndex is a plain int with no range check in this record.
    /// </summary>
    private sealed record SelectMonitorDto(string SessionId, int MonitorIndex);
}
