/*
 * Immutable records for remote input, clipboard sync, chat and session control messages; optional
 * fields default to zero or null when a constructor call omits them.
 */
using System.Text.Json.Serialization;

namespace Veltevio.Core.Protocol;

public sealed record RemoteInputMessage(
    string Kind,
    double NormX = 0,
    double NormY = 0,
    int MonitorIndex = 0,
    int Button = 0,
    int WheelDelta = 0,
    int VirtualKey = 0,
    string? KeyCode = null,
    string? UnicodeText = null,
    int ScanCode = 0
);

/// <summary>
/// ImagePngBase64 defaults to null, so a message built from text and timestamp alone carries no
/// image.
/// </summary>
public sealed record ClipboardSyncMessage(
    string Text,
    long TimestampUnixMs,
    string? ImagePngBase64 = null
);

public sealed record ChatWireMessage(
    string MessageId,
    string SenderId,
    string SenderName,
    string Text,
    long TimestampUnixMs
);

/// <summary>
/// Same shape as ChatWireMessage, but with RequestId where that record has MessageId.
/// </summary>
public sealed record PreSessionChatPayload(
    string RequestId,
    string SenderId,
    string SenderName,
    string Text,
    long TimestampUnixMs
);

/// <summary>
/// Every field after Action is nullable and defaults to null, so a message can carry the action
/// alone.
/// </summary>
public sealed record SessionControlMessage(
    string Action,
    int? MonitorIndex = null,
    string? QualityProfile = null,
    long? TimestampUnixMs = null,
    MonitorDescriptor[]? Monitors = null,
    bool? Enabled = null
);
