/*
 * Checks the WAV decoder on files built with Wav.Write. Each supported PCM depth, and 32-bit
 * float, must come out with the right frame count, channels, frequency and samples. Non-WAV input
 * must give InvalidDataException, and an unsupported bit depth NotSupportedException.
 */
using System;
using System.IO;
using System.Text;
using Cyneno.SideloaderMint.Common;
using UnityEngine;
using Xunit;

namespace Cyneno.SideloaderMint.Tests;

public class WavTests
{
    /// <summary>Decodes from a stream left at its end, as Addon hands it over after CopyTo.</summary>
    private static AudioClip Decode(byte[] file)
    {
        var stream = new MemoryStream();
        stream.Write(file);
        return new BinaryReader(stream).ToAudioClip("name");
    }

    [Theory]
    // 16-bit stereo: 0, 16384, -32768, 32767
    [InlineData(1, 16, 2, 44100, new byte[] { 0, 0, 0, 0x40, 0, 0x80, 0xFF, 0x7F }, false, new[] { 0f, 0.5f, -1f, 32767f / 32768 })]
    // 8-bit mono, unsigned around 128
    [InlineData(1, 8, 1, 8000, new byte[] { 128, 0, 255, 192 }, false, new[] { 0f, -1f, 127f / 128, 0.5f })]
    // 24-bit and 32-bit PCM mono
    [InlineData(1, 24, 1, 22050, new byte[] { 0, 0, 0xC0, 0, 0, 0x40 }, false, new[] { -0.5f, 0.5f })]
    [InlineData(1, 32, 1, 11025, new byte[] { 0, 0, 0, 0xC0 }, false, new[] { -0.5f })]
    // 32-bit float mono: 0.25, -0.75
    [InlineData(3, 32, 1, 48000, new byte[] { 0, 0, 0x80, 0x3E, 0, 0, 0x40, 0xBF }, false, new[] { 0.25f, -0.75f })]
    // 16-bit mono after a chunk of odd size (with its pad byte) before data
    [InlineData(1, 16, 1, 16000, new byte[] { 0, 0x40, 0, 0xC0 }, true, new[] { 0.5f, -0.5f })]
    public void AWav_DecodesToItsFramesChannelsFrequencyAndSamples(int format, int bits, int channels, int frequency, byte[] data, bool extraChunk, float[] expected)
    {
        // The LIST chunk is 3 bytes long, so Write pads it. The expected samples come out right
        // only if the decoder skips the pad byte along with the chunk.
        var chunks = extraChunk ? new[] { ("LIST", new byte[] { 1, 2, 3 }) } : [];
        var clip = Decode(Wav.Write(format, bits, channels, frequency, data, chunks));

        // clip.samples counts frames. The stereo case lists 4 values, so it expects 2.
        Assert.Equal(expected.Length / channels, clip.samples);
        Assert.Equal(channels, clip.channels);
        Assert.Equal(frequency, clip.frequency);
        var samples = new float[expected.Length];
        // GetData fills the array with interleaved samples, so the expected arrays list the
        // channels in turn.
        clip.GetData(samples, 0);
        Assert.Equal(expected, samples);
    }

    [Fact]
    public void AFileThatIsNotAWav_Throws()
    {
        Assert.Throws<InvalidDataException>(() => Decode(Wav.PngHead(4, 4)));
        // The first input has no RIFF header. The second starts with RIFF but names a form other
        // than WAVE.
        Assert.Throws<InvalidDataException>(() => Decode(Encoding.ASCII.GetBytes("RIFF\0\0\0\0AVI LIST")));
    }

    [Fact]
    public void AnUnsupportedBitDepth_Throws() =>
        Assert.Throws<NotSupportedException>(() => Decode(Wav.Write(1, 12, 1, 8000, new byte[16])));
}
