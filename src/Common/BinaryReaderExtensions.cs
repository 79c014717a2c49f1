/*
 * Turns a WAV file read through a BinaryReader into a Unity AudioClip. It walks the RIFF chunks
 * for the format and the sample bytes, picks a decoder for the format and bit depth, and converts
 * every sample to a float before creating the clip.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Cyneno.SideloaderMint.Common;

internal static class BinaryReaderExtensions
{
    private const int PcmFormat = 1;
    private const int IeeeFloatFormat = 3;

    /// <summary>
    /// Decodes a RIFF/WAVE file from the start of the reader's stream: PCM at 8, 16, 24 or 32 bits, or
    /// IEEE float at 32 bits, any channel count. Anything else throws.
    /// </summary>
    public static AudioClip ToAudioClip(this BinaryReader reader, string name)
    {
        var stream = reader.BaseStream;
        // Rewinds, so a reader that has already advanced still decodes from the file's start; the
        // stream must be seekable.
        stream.Position = 0;

        if (ReadChunkId(reader) != "RIFF")
            throw new InvalidDataException("Not a WAV file: the RIFF header is missing.");
        reader.ReadUInt32();
        if (ReadChunkId(reader) != "WAVE")
            throw new InvalidDataException("Not a WAV file: the WAVE format tag is missing.");

        int format = 0, channels = 0, sampleRate = 0, bitsPerSample = 0;
        byte[] data = null;

        // Chunks other than "fmt " and "data" are skipped. A chunk of odd size has a pad byte.
        while (stream.Length - stream.Position >= 8)
        {
            var chunkId = ReadChunkId(reader);
            var chunkSize = reader.ReadUInt32();
            // The next chunk's start is fixed before the body is read, so a fmt chunk longer than
            // the 16 bytes read is still skipped whole. A size of 17 moves on 18 bytes, the pad
            // byte included.
            var nextChunk = stream.Position + chunkSize + (chunkSize & 1);

            if (chunkId == "fmt ")
            {
                format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                sampleRate = reader.ReadInt32();
                reader.ReadUInt32(); // byte rate
                reader.ReadUInt16(); // block align
                bitsPerSample = reader.ReadUInt16();
            }
            else if (chunkId == "data")
            {
                // A data size beyond the end of the stream is cut to the bytes that remain; a
                // later data chunk would replace an earlier one.
                data = reader.ReadBytes((int)Math.Min(chunkSize, stream.Length - stream.Position));
            }

            stream.Position = nextChunk;
        }

        if (channels == 0)
            throw new InvalidDataException("The WAV file has no fmt chunk.");
        if (data == null)
            throw new InvalidDataException("The WAV file has no data chunk.");

        // 8-bit samples are unsigned with 128 as silence, so byte 0 gives -1 and byte 255 gives
        // 0.9921875. Wider PCM samples are signed and divided by 2 to the power of bits minus one,
        // and the 24-bit decoder sign-extends its top byte through sbyte.
        Func<int, float> readSample = (format, bitsPerSample) switch
        {
            (PcmFormat, 8) => offset => (data[offset] - 128) / 128f,
            (PcmFormat, 16) => offset => BitConverter.ToInt16(data, offset) / 32768f,
            (PcmFormat, 24) => offset => (data[offset] | data[offset + 1] << 8 | (sbyte)data[offset + 2] << 16) / 8388608f,
            (PcmFormat, 32) => offset => BitConverter.ToInt32(data, offset) / 2147483648f,
            (IeeeFloatFormat, 32) => offset => BitConverter.ToSingle(data, offset),
            _ => throw new NotSupportedException($"WAV format {format} at {bitsPerSample} bits is not supported.")
        };

        var bytesPerSample = bitsPerSample / 8;
        // For example, 1000 bytes of 16-bit stereo give 1000 / 4 = 250 frames and 500 samples; a
        // trailing partial frame is dropped.
        var frames = data.Length / (bytesPerSample * channels);
        var samples = new float[frames * channels];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = readSample(i * bytesPerSample);

        var audioClip = AudioClip.Create(name, frames, channels, sampleRate, false);
        audioClip.SetData(samples, 0);
        return audioClip;
    }

    private static string ReadChunkId(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
}
