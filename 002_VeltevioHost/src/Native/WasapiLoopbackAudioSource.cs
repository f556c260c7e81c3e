using Veltevio.Core.Audio;
#if WINDOWS
using NAudio.Wave;
#else
using Veltevio.Host.Platform;
#endif

namespace Veltevio.Host.Native;

/// <summary>
/// Captures what the machine plays and hands it on as AudioPacketCodec packets, numbered from 0.
/// On Windows this is WASAPI loopback capture (NAudio), converted to 16-bit PCM; elsewhere the
/// stand-in ToneAudioSource feeds the same path.
/// </summary>
public sealed class WasapiLoopbackAudioSource : IDisposable
{
    private readonly object _sync = new();
    private bool _running;
    private long _nextSeq;
#if WINDOWS
    private WasapiLoopbackCapture? _capture;
#else
    private ToneAudioSource? _tone;
#endif

    /// <summary>Raised on the capture thread with (sequence, encoded packet).</summary>
    public event Action<long, byte[]>? EncodedPacketReady;

    public void Start()
    {
        lock (_sync)
        {
            if (_running) return;
#if WINDOWS
            var capture = new WasapiLoopbackCapture();
            capture.DataAvailable += (_, e) => OnCaptured(capture, e);
            capture.StartRecording();
            _capture = capture;
#else
            _tone ??= new ToneAudioSource(samples => Emit(ToneAudioSource.SampleRate, ToneAudioSource.Channels, samples));
            _tone.Start();
#endif
            _running = true;
        }
    }

    /// <summary>
    /// Once Stop returns no further packet is raised: Emit raises under the same lock and checks
    /// the running flag first.
    /// </summary>
    public void Stop()
    {
#if WINDOWS
        WasapiLoopbackCapture? capture;
#endif
        lock (_sync)
        {
            if (!_running) return;
            _running = false;
#if WINDOWS
            capture = _capture;
            _capture = null;
#else
            _tone?.Stop();
#endif
        }
#if WINDOWS
        // Dispose waits for the capture thread, which may be waiting for _sync in Emit.
        capture?.Dispose();
#endif
    }

    public void Dispose()
    {
        Stop();
#if !WINDOWS
        _tone?.Dispose();
#endif
    }

    private void Emit(int sampleRate, int channels, ReadOnlySpan<short> samples)
    {
        lock (_sync)
        {
            if (!_running) return;
            var seq = _nextSeq++;
            EncodedPacketReady?.Invoke(seq, AudioPacketCodec.Encode(seq, sampleRate, channels, samples));
        }
    }

#if WINDOWS
    /// <summary>
    /// The shared-mode mix format is normally 32-bit float; integer PCM of any width keeps its top
    /// 16 bits.
    /// </summary>
    private void OnCaptured(WasapiLoopbackCapture capture, WaveInEventArgs e)
    {
        if (!ReferenceEquals(capture, _capture) || e.BytesRecorded == 0) return;
        var format = capture.WaveFormat;
        var standard = format is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : format;
        int bytesPerSample = format.BitsPerSample / 8;
        if (bytesPerSample < 2) return;
        bool isFloat = standard.Encoding == WaveFormatEncoding.IeeeFloat && bytesPerSample == 4;
        var samples = new short[e.BytesRecorded / bytesPerSample];
        for (int i = 0; i < samples.Length; i++)
        {
            int offset = i * bytesPerSample;
            samples[i] = isFloat
                ? (short)Math.Round(Math.Clamp(BitConverter.ToSingle(e.Buffer, offset), -1f, 1f) * short.MaxValue)
                : BitConverter.ToInt16(e.Buffer, offset + bytesPerSample - 2);
        }
        Emit(format.SampleRate, format.Channels, samples);
    }
#endif
}
