using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Veltevio.Core.Transport;

namespace Veltevio.Host.Native;

public sealed record CapturedDesktopFrame(
    int MonitorIndex,
    int Width,
    int Height,
    byte[] JpegBytes,
    long CapturedAtUnixMs,
    bool UsedDxgi = false);

public sealed class SessionDeltaCaptureState
{
    /// <summary>
    /// -1 means no monitor has been captured yet for this session.
    /// </summary>
    public int MonitorIndex { get; set; } = -1;
    public int OutWidth { get; set; }
    public int OutHeight { get; set; }
    public byte[]? PreviousBgra { get; set; }
    public byte[]? ScaledBgra { get; set; }
    public bool ForceKeyframe { get; set; } = true;
    public long NextSequence { get; set; }
    public bool NeedsSharpRefinement { get; set; }
    public long LastMotionTimestampTicks { get; set; }
    public DirtyTileRegion[]? PendingRefinementRegions { get; set; }
    /// <summary>
    /// The far off-screen start makes the first real cursor position compare as a change.
    /// </summary>
    public System.Drawing.Point LastCursorScreenPos { get; set; } = new(-99999, -99999);
    public bool LastCursorVisible { get; set; }

    /// <summary>
    /// A keyframe replaces the whole image, so any pending sharp refinement of earlier regions is
    /// dropped.
    /// </summary>
    public void RequestKeyframe()
    {
        ForceKeyframe = true;
        NeedsSharpRefinement = false;
        PendingRefinementRegions = null;
    }
}

/// <summary>
/// Keeps one canvas across frames, because delta frames carry only changed tiles that are drawn
/// over the previous image.
/// </summary>
public sealed class ViewerRecordingCompositor : IDisposable
{
    private readonly object _sync = new();
    private Bitmap? _canvas;

    public string ApplyAndEncodeBase64(in UnpackedTdf2Frame frame)
    {
        lock (_sync)
        {
            // Ricrea il canvas se non esiste o se la risoluzione cambia
            if (_canvas == null || _canvas.Width != frame.FullWidth || _canvas.Height != frame.FullHeight)
            {
                _canvas?.Dispose();
                // On a size change the new canvas starts blank. Delta tiles arriving before a full
                // frame are drawn onto that empty background.
                _canvas = new Bitmap(frame.FullWidth, frame.FullHeight, PixelFormat.Format24bppRgb);
            }

            using (var gfx = Graphics.FromImage(_canvas))
            {
                foreach (var tile in frame.Tiles)
                {
                    using var stream = new MemoryStream(tile.JpegBytes);
                    using var tileImage = Image.FromStream(stream);
                    // Each tile is drawn at its declared size, so a decoded JPEG of a different
                    // size is scaled to fit.
                    gfx.DrawImage(tileImage, tile.X, tile.Y, tile.Width, tile.Height);
                }
            }

            // Se è un keyframe intero (1 tile che copre tutto lo schermo), usa i dati JPEG originali
            // evitando una seconda compressione
            if (frame.IsKeyframe && frame.Tiles.Length == 1 &&
                frame.Tiles[0].X == 0 && frame.Tiles[0].Y == 0 &&
                frame.Tiles[0].Width == frame.FullWidth && frame.Tiles[0].Height == frame.FullHeight)
            {
                // The canvas was still updated above, so later delta frames have the right base
                // image.
                return Convert.ToBase64String(frame.Tiles[0].JpegBytes);
            }

            // Partial updates are re-encoded from the whole canvas at quality 68.
            return Convert.ToBase64String(ScreenCaptureService.EncodeJpeg(_canvas, 68L));
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _canvas?.Dispose();
            _canvas = null;
        }
    }
}

public readonly record struct CapturedDeltaResult(
    bool HasVideoFrame,
    bool IsKeyframe,
    int MonitorIndex,
    int Width,
    int Height,
    long Sequence,
    long CapturedAtUnixMs,
    bool CursorChanged,
    bool CursorVisible,
    double CursorNormX,
    double CursorNormY,
    byte[]? Tdf2Bytes,
    byte[]? FullKeyframeJpegForThumbnail);
