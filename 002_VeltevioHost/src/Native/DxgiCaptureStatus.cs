/*
 * Reports whether a DXGI capture got a new frame, saw no change, or lost access.
 */
using System.Text.Json;

namespace Veltevio.Host.Native;

/// <summary>DXGI frame capture status.</summary>
public enum DxgiCaptureStatus
{
    CapturedNewFrame = 0,
    NoChangesSincePreviousFrame = 1,
    UnavailableOrAccessLost = 2
}
