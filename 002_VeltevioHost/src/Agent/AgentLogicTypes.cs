/*
 * Plain data holders for the host agent: one mutable view model per active session, one per
 * outgoing connection request still in progress, and two immutable records for viewer frame and
 * audio events. They hold no logic. Callers fill them, update the settable members as a session
 * changes, and append to their message lists in place.
 */
using System;
using System.Collections.Generic;
using Veltevio.Core.Protocol;
using Veltevio.Core.Security;

namespace Veltevio.Host.Agent
{
    public sealed class ActiveSessionViewModel
    {
        /// <summary>
        /// `required` means SessionId and the other required members must be set in the object
        /// initializer. The init-only ones then stay fixed, while Mode, Permissions and Monitors
        /// can still be reassigned.
        /// </summary>
        public required string SessionId { get; init; }
        public required string Role { get; init; }
        public required string PeerId { get; init; }
        public required string PeerFormattedId { get; init; }
        public required string PeerAlias { get; init; }
        public required string PeerDisplayName { get; init; }
        public required string PeerFingerprint { get; init; }
        public required string Mode { get; set; }
        public required SessionPermissions Permissions { get; set; }
        public required MonitorDescriptor[] Monitors { get; set; }
        public int SelectedMonitor { get; set; }
        public bool PrivacyShieldActive { get; set; }
        public bool WasUnattended { get; init; }
        public string PeerOsDescription { get; init; } = string.Empty;
        public string QualityProfile { get; set; } = "balanced";
        public string TransportMode { get; set; } = "Cloud Relay";
        public bool AudioEnabled { get; set; } = true;
        public int LatencyMs { get; set; } = 1;
        public string[] RemoteDetectedSubnets { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Taken from the clock when the object is created, unless the initializer supplies a
        /// value.
        /// </summary>
        public DateTimeOffset StartedAtUtc { get; init; } = DateTimeOffset.UtcNow;

        public bool IsRecording { get; set; }
        public string? ActiveRecordingId { get; set; }
        public double CurrentFps { get; set; }
        public int FrameWidth { get; set; }
        public int FrameHeight { get; set; }
        /// <summary>
        /// Get-only, so each instance gets its own list once, which can be changed in place but
        /// never replaced.
        /// </summary>
        public List<ChatWireMessage> ChatMessages { get; } = new();
    }

    public sealed class PendingOutgoingViewModel
    {
        public required string RequestId { get; init; }
        public required string Target { get; init; }
        public required string RequestedMode { get; init; }
        /// <summary>
        /// Starts as "awaiting_consent" until a caller assigns another status.
        /// </summary>
        public string Status { get; set; } = "awaiting_consent";
        public string? RejectReason { get; set; }
        public bool UsedSavedPassword { get; set; }
        public bool AuthFailed { get; set; }
        public List<ChatWireMessage> Messages { get; } = new();
        public DateTimeOffset StartedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Positional record: its values are fixed at construction, and equality compares every field.
    /// </summary>
    public sealed record ViewerFrameEvent(
        string SessionId,
        int MonitorIndex,
        int Width,
        int Height,
        double Fps,
        int LatencyMs,
        string TransportMode,
        string JpegBase64);

    public sealed record ViewerAudioEvent(
        string SessionId,
        string PacketBase64
        );
}
