/*
 * Records a session as newline-delimited JSON. The first line is a header with a fixed magic
 * string, and each later line is a frame with its millisecond offset from the start. A sidecar
 * .meta.json summary is rewritten through a temp file at construction, on every 30th frame and on
 * dispose. AppendFrame and Dispose share _writeLock, so frame writes and summary writes do not
 * overlap, and frames sent after Dispose are dropped. The static members work on a directory of
 * these files: they list them, read one back whole, or delete one together with its sidecar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Veltevio.Core.Protocol;

namespace Veltevio.Core.Storage;

public sealed record RecordingHeaderLine(string Magic, string RecordingId, string PeerId, string PeerDisplayName, DateTimeOffset StartedAtUtc);
public sealed record RecordingFrameLine(long OffsetMs, int Width, int Height, string JpegBase64);
public sealed record RecordingMetadataSummary(string RecordingId, string FileName, string PeerId, string PeerDisplayName, DateTimeOffset StartedAtUtc, long SizeBytes, int FrameCount, long DurationMs);

/// <summary>
/// Recorder NDJSON per le sessioni (formato <c>.trec</c>).
/// </summary>
public sealed class SessionRecorder : IDisposable
{
    private readonly StreamWriter _writer;
    private readonly object _writeLock = new();
    private readonly DateTimeOffset _startedAtUtc;
    private readonly string _peerId;
    private readonly string _peerDisplayName;
    private readonly string _metaPath;
    /// <summary>
    /// Offset of the most recently appended frame; the summary reports it as the duration.
    /// </summary>
    private long _lastOffsetMs;
    private bool _disposed;

    public string RecordingId { get; }
    public string FilePath { get; }
    public int FrameCount { get; private set; }

    public SessionRecorder(string recordingsDir, string peerId, string peerDisplayName)
    {
        Directory.CreateDirectory(recordingsDir);
        // Yields "rec_" plus the UTC timestamp plus the first six hex digits of a new GUID; the
        // timestamp comes from a separate UtcNow read than _startedAtUtc.
        RecordingId = $"rec_{DateTimeOffset.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}";
        FilePath = Path.Combine(recordingsDir, RecordingId + ".trec");
        _metaPath = FilePath + ".meta.json";
        _startedAtUtc = DateTimeOffset.UtcNow;
        _peerId = peerId;
        _peerDisplayName = peerDisplayName;

        // CreateNew throws if the file already exists. FileShare.Read lets the static readers open
        // it while recording is still going on.
        var fs = new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // AutoFlush pushes every line out at once, so the file length read for the summary
        // includes all frames written so far.
        _writer = new StreamWriter(fs, Encoding.UTF8) { AutoFlush = true };
        var header = new RecordingHeaderLine("VELTEVIO_TREC_V1", RecordingId, peerId, peerDisplayName, _startedAtUtc);
        _writer.WriteLine(VeltevioJson.Serialize(header));
        TryWriteMetaSummaryLocked();
    }

    public void AppendFrame(int width, int height, string jpegBase64)
    {
        lock (_writeLock)
        {
            if (_disposed) return;
            // The cast truncates, so a frame arriving 1500.9 ms after start is stored as 1500.
            var offsetMs = (long)(DateTimeOffset.UtcNow - _startedAtUtc).TotalMilliseconds;
            var line = new RecordingFrameLine(offsetMs, width, height, jpegBase64);
            _writer.WriteLine(VeltevioJson.Serialize(line));
            _lastOffsetMs = offsetMs;
            FrameCount++;
            // Summaries are written at frames 30, 60, 90 and so on. Frame 45 therefore appears in
            // the sidecar only after frame 60 or Dispose.
            if (FrameCount % 30 == 0) TryWriteMetaSummaryLocked();
        }
    }

    private void TryWriteMetaSummaryLocked()
    {
        try
        {
            // The recorded size is what ListRecordings later compares against the real length, so
            // any append after this write marks the summary as stale.
            var size = new FileInfo(FilePath).Length;
            var summary = new RecordingMetadataSummary(RecordingId, Path.GetFileName(FilePath), _peerId, _peerDisplayName, _startedAtUtc, size, FrameCount, _lastOffsetMs);
            var tmp = _metaPath + ".tmp";
            File.WriteAllText(tmp, VeltevioJson.Serialize(summary), Encoding.UTF8);
            // Writing to a temp file and then moving it replaces the sidecar in one step instead
            // of rewriting it in place.
            File.Move(tmp, _metaPath, overwrite: true);
        }
        catch { }
    }

    public static RecordingMetadataSummary[] ListRecordings(string recordingsDir)
    {
        if (!Directory.Exists(recordingsDir)) return Array.Empty<RecordingMetadataSummary>();
        var list = new List<RecordingMetadataSummary>();
        // Newest files come first, ordered by file creation time.
        foreach (var file in Directory.EnumerateFiles(recordingsDir, "*.trec").OrderByDescending(File.GetCreationTimeUtc))
        {
            try
            {
                var fi = new FileInfo(file);
                var metaPath = file + ".meta.json";
                if (File.Exists(metaPath))
                {
                    var m = VeltevioJson.Deserialize<RecordingMetadataSummary>(File.ReadAllText(metaPath, Encoding.UTF8));
                    // A sidecar is trusted only if its size equals the current file length;
                    // otherwise the file is rescanned.
                    if (m is not null && m.SizeBytes == fi.Length)
                    {
                        list.Add(m);
                        continue;
                    }
                }

                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, Encoding.UTF8);
                var headerLine = sr.ReadLine();
                if (string.IsNullOrWhiteSpace(headerLine)) continue;
                var header = VeltevioJson.Deserialize<RecordingHeaderLine>(headerLine);
                // Files with a blank first line or the wrong magic are left out of the list.
                if (header is null || header.Magic != "VELTEVIO_TREC_V1") continue;
                var frameCount = 0;
                long lastMs = 0;
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // Every non-blank line is counted, while lastMs only changes for lines that
                    // deserialize to a non-null frame.
                    frameCount++;
                    var frame = VeltevioJson.Deserialize<RecordingFrameLine>(line);
                    if (frame is not null) lastMs = frame.OffsetMs;
                }
                var summary = new RecordingMetadataSummary(header.RecordingId, fi.Name, header.PeerId, header.PeerDisplayName, header.StartedAtUtc, fi.Length, frameCount, lastMs);
                list.Add(summary);
                // The rebuilt summary is saved so the next listing can use the sidecar; if saving
                // fails, the summary is still listed.
                try
                {
                    var tmp = metaPath + ".tmp";
                    File.WriteAllText(tmp, VeltevioJson.Serialize(summary), Encoding.UTF8);
                    File.Move(tmp, metaPath, overwrite: true);
                }
                catch { }
            }
            catch { }
        }
        return list.ToArray();
    }

    public static (RecordingHeaderLine header, RecordingFrameLine[] frames) ReadRecording(string recordingsDir, string recordingId)
    {
        // GetFileName keeps only the last path segment. The id works with or without the
        // extension, so "rec_a" and "rec_a.TREC" name the same file.
        var fileName = Path.GetFileName(recordingId.EndsWith(".trec", StringComparison.OrdinalIgnoreCase) ? recordingId : recordingId + ".trec");
        var path = Path.Combine(recordingsDir, fileName);
        if (!File.Exists(path)) throw new FileNotFoundException("Registrazione .trec non trovata.", path);
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr = new StreamReader(fs, Encoding.UTF8);
        // An empty file throws. Unlike ListRecordings, the magic string is not checked here.
        var headerLine = sr.ReadLine() ?? throw new InvalidOperationException("Registrazione vuota.");
        var header = VeltevioJson.Deserialize<RecordingHeaderLine>(headerLine) ?? throw new InvalidOperationException("Intestazione .trec non valida.");
        var frames = new List<RecordingFrameLine>();
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var f = VeltevioJson.Deserialize<RecordingFrameLine>(line);
            if (f is not null) frames.Add(f);
        }
        return (header, frames.ToArray());
    }

    public static bool DeleteRecording(string recordingsDir, string recordingId)
    {
        // Blank arguments return false instead of throwing.
        if (string.IsNullOrWhiteSpace(recordingsDir) || string.IsNullOrWhiteSpace(recordingId)) return false;
        var fileName = Path.GetFileName(recordingId.EndsWith(".trec", StringComparison.OrdinalIgnoreCase) ? recordingId : recordingId + ".trec");
        if (string.IsNullOrWhiteSpace(fileName) || fileName is "." or "..") return false;
        var root = Path.GetFullPath(recordingsDir);
        var target = Path.GetFullPath(Path.Combine(root, fileName));
        var rootPrefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // The fully resolved target has to sit inside the resolved root, compared without regard
        // to case; otherwise nothing is deleted.
        if (!target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        var deleted = false;
        // Returns true only if the .trec existed. The sidecar is removed either way, and errors
        // while deleting it are ignored.
        if (File.Exists(target)) { File.Delete(target); deleted = true; }
        var meta = target + ".meta.json";
        if (File.Exists(meta)) { try { File.Delete(meta); } catch { } }
        return deleted;
    }

    public void Dispose()
    {
        // The flag is set first so later AppendFrame calls return at once. The writer is closed
        // before the final summary so the size counts all data. A second Dispose does nothing.
        lock (_writeLock) { if (!_disposed) { _disposed = true; _writer.Dispose(); TryWriteMetaSummaryLocked(); } }
    }
}
