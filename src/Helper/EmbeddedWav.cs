/*
 * Turns audio bytes stored as manifest resources in the mod assembly into Unity AudioClips.
 * LoadEmbeddedClip reads the bytes, DecodeAudio sends them to the OGG decoder when they start with
 * "OggS" and to DecodeWav otherwise, and CreateClip wraps the resulting interleaved float samples
 * in a clip. Each step gives back null, or null samples with zero rate and channels, instead of
 * throwing, so a missing or unreadable resource ends as a null clip. ReadEmbeddedBytes also serves
 * non-audio resources such as the embedded NVorbis assembly.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Decodes PCM WAV from embedded resources (mod assembly). Used at runtime only — no compiled AudioClip assets.
    /// </summary>
    internal static class EmbeddedWav
    {
        public static byte[] ReadEmbeddedBytes(string resourceName)
        {
            if (string.IsNullOrEmpty(resourceName)) return null;
            // Returns null when the executing assembly has no resource of that name.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                var buf = new byte[stream.Length];
                int offset = 0;
                // Read may return fewer bytes than requested, so this loops until the buffer is
                // full; if the stream ends early, the remaining bytes stay zero.
                while (offset < buf.Length)
                {
                    int n = stream.Read(buf, offset, buf.Length - offset);
                    if (n <= 0) break;
                    offset += n;
                }
                return buf;
            }
        }

        public static bool ResourceExists(string resourceName)
        {
            if (string.IsNullOrEmpty(resourceName)) return false;
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    return stream != null;
            }
            catch { return false; }
        }

        public static void DecodeWav(byte[] bytes, out float[] samples, out int sampleRate, out int channels)
        {
            samples = null;
            sampleRate = 0;
            channels = 0;
            // 44 bytes is the size of a minimal canonical WAV header; shorter input leaves null
            // samples with zero rate and channels.
            if (bytes == null || bytes.Length < 44) return;

            // Fixed offsets of the canonical fmt chunk, read little-endian: channel count at 22,
            // sample rate at 24, bits per sample at 34.
            channels = BitConverter.ToInt16(bytes, 22);
            sampleRate = BitConverter.ToInt32(bytes, 24);
            int bitsPerSample = BitConverter.ToInt16(bytes, 34);
            if (channels <= 0 || sampleRate <= 0 || bitsPerSample <= 0) return;

            int dataOffset = 12;
            int dataSize = -1;
            while (dataOffset < bytes.Length - 8)
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, dataOffset, 4);
                int chunkSize = BitConverter.ToInt32(bytes, dataOffset + 4);
                if (chunkSize < 0) break;
                if (id == "data")
                {
                    dataSize = chunkSize;
                    dataOffset += 8;
                    break;
                }
                // Odd-sized chunks carry one pad byte, so a 25-byte LIST chunk moves the offset by
                // 8 + 25 + 1 = 34.
                dataOffset += 8 + chunkSize + (chunkSize & 1);
            }
            if (dataOffset >= bytes.Length) return;

            long actualPayload = bytes.Length - dataOffset;
            // The declared data size is clamped to the bytes actually present, so a truncated file
            // decodes what it has; when no data chunk was found, dataSize is still -1 and the rest
            // of the array is used.
            long payloadLen = dataSize >= 0 ? Math.Max(0, Math.Min(actualPayload, dataSize)) : actualPayload;
            if (payloadLen <= 0) return;

            long sampleCount;
            if (bitsPerSample == 16)
                sampleCount = payloadLen / 2;
            else if (bitsPerSample == 24)
                sampleCount = payloadLen / 3;
            else
                sampleCount = payloadLen / (bitsPerSample / 8);
            if (sampleCount <= 0) return;

            var samplesArr = new float[sampleCount];
            // Only 16- and 24-bit PCM produce samples; any other depth returns null samples while
            // channels and rate keep their header values.
            if (bitsPerSample == 16)
            {
                for (long i = 0; i < sampleCount; i++)
                {
                    long idx = dataOffset + i * 2;
                    if (idx + 1 >= bytes.Length) break;
                    short s = BitConverter.ToInt16(bytes, (int)idx);
                    // Dividing by 32768 maps -32768 to -1.0 and 32767 to just under 1.0.
                    samplesArr[i] = s / 32768f;
                }
            }
            else if (bitsPerSample == 24)
            {
                for (long i = 0; i < sampleCount; i++)
                {
                    long idx = dataOffset + i * 3;
                    if (idx + 2 >= bytes.Length) break;
                    int i24 = bytes[idx] | (bytes[idx + 1] << 8) | (bytes[idx + 2] << 16);
                    // Sign-extends the 24-bit value: bytes FF FF FF give 0xFFFFFF, which becomes
                    // -1 and maps to -1/8388608.
                    if ((i24 & 0x800000) != 0) i24 |= unchecked((int)0xFF000000);
                    samplesArr[i] = i24 / 8388608f;
                }
            }
            else
            {
                return;
            }

            samples = samplesArr;
        }

        public static AudioClip CreateClip(string name, float[] samples, int sampleRate, int channels)
        {
            if (samples == null || samples.Length == 0 || sampleRate <= 0 || channels <= 0) return null;
            // Samples are interleaved, so 1000 stereo samples make 500 frames; fewer samples than
            // channels gives zero frames and no clip.
            int frames = samples.Length / channels;
            if (frames <= 0) return null;
            var clip = AudioClip.Create(name, frames, channels, sampleRate, false);
            clip.SetData(samples, 0);
            // Keeps Unity's unused-asset unloading from freeing a clip that no scene object
            // references.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        public static AudioClip LoadEmbeddedClip(string resourceName, string clipName)
        {
            byte[] bytes = ReadEmbeddedBytes(resourceName);
            if (bytes == null || bytes.Length < 44) return null;
            DecodeAudio(bytes, out float[] samples, out int sampleRate, out int channels);
            return CreateClip(clipName, samples, sampleRate, channels);
        }

        public static void DecodeAudio(byte[] bytes, out float[] samples, out int sampleRate, out int channels)
        {
            if (EmbeddedOgg.IsOgg(bytes))
                EmbeddedOgg.Decode(bytes, out samples, out sampleRate, out channels);
            else
                DecodeWav(bytes, out samples, out sampleRate, out channels);
        }
    }
}
