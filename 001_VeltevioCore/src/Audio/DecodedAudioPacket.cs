/*
 * Carries a buffer of 16-bit samples together with its sample rate and channel count.
 */
namespace Veltevio.Core.Audio;

public readonly record struct DecodedAudioPacket(short[] Samples, int SampleRate, int Channels);
