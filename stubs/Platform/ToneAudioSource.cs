// Stands in for WASAPI loopback capture (WasapiLoopbackAudioSource on Windows): generates a 440 Hz
// sine tone, 48 kHz stereo 16-bit, in 20 ms blocks on a timer.
namespace Veltevio.Host.Platform;

internal sealed class ToneAudioSource : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;
    public const double FrequencyHz = 440;
    public const int BlockMs = 20;
    public const short Amplitude = 8000;

    private readonly Action<short[]> _blockReady;
    private readonly Timer _timer;
    private long _frame;

    public ToneAudioSource(Action<short[]> blockReady)
    {
        _blockReady = blockReady;
        _timer = new Timer(_ => _blockReady(NextBlock()), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start() => _timer.Change(0, BlockMs);

    public void Stop() => _timer.Change(Timeout.Infinite, Timeout.Infinite);

    /// <summary>
    /// The same sample value goes to every channel of a frame; the phase runs on across blocks.
    /// </summary>
    private short[] NextBlock()
    {
        const int frames = SampleRate * BlockMs / 1000;
        var samples = new short[frames * Channels];
        long first = Interlocked.Add(ref _frame, frames) - frames;
        for (int f = 0; f < frames; f++)
        {
            var value = (short)Math.Round(Amplitude * Math.Sin(2 * Math.PI * FrequencyHz * (first + f) / SampleRate));
            for (int c = 0; c < Channels; c++)
                samples[f * Channels + c] = value;
        }
        return samples;
    }

    public void Dispose() => _timer.Dispose();
}
