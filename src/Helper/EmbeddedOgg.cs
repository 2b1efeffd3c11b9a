using System;
using System.IO;
using System.Runtime.CompilerServices;
using NVorbis;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Decodes embedded OGG voice bytes into interleaved float PCM, in memory,
    /// using the embedded NVorbis decoder (<see cref="EmbeddedDependencyResolver"/>). No runtime file I/O.
    /// </summary>
    internal static class EmbeddedOgg
    {
        /// <summary>True when <paramref name="data"/> begins with the "OggS" capture pattern.</summary>
        public static bool IsOgg(byte[] data)
        {
            return data != null && data.Length >= 4 &&
                   data[0] == (byte)'O' && data[1] == (byte)'g' && data[2] == (byte)'g' && data[3] == (byte)'S';
        }

        /// <summary>
        /// Decodes the whole OGG stream into interleaved float samples.
        /// On any failure (missing decoder, corrupt data) <paramref name="samples"/> is null and the
        /// channel/rate fields are 0 — the caller (<see cref="EmbeddedWav.CreateClip"/>) already treats
        /// that as "no clip", so the sound silently no-ops instead of throwing.
        /// </summary>
        public static void Decode(byte[] bytes, out float[] samples, out int sampleRate, out int channels)
        {
            samples = null;
            sampleRate = 0;
            channels = 0;
            if (!IsOgg(bytes)) return;

            // Must run before DecodeCore so the resolver is subscribed before NVorbis types are
            // first bound.
            EmbeddedDependencyResolver.Install();
            try
            {
                // NVorbis types are only bound when DecodeCore runs; it is not inlined so a missing
                // dependency assembly surfaces as an exception caught here.
                DecodeCore(bytes, out samples, out sampleRate, out channels);
            }
            catch (Exception ex)
            {
                // DecodeCore may already have set channels and rate before throwing, so all
                // outputs are reset together.
                samples = null;
                sampleRate = 0;
                channels = 0;
                BPLog.DebugWarn("[bigpimpin][audio] ogg decode failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Isolated, non-inlined decode path. Resolves the embedded NVorbis assembly through
        /// <see cref="EmbeddedDependencyResolver"/> if it is not already loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DecodeCore(byte[] bytes, out float[] samples, out int sampleRate, out int channels)
        {
            samples = null;
            sampleRate = 0;
            channels = 0;

            using (var ms = new MemoryStream(bytes, false))
            using (var reader = new VorbisReader(ms, false))
            {
                channels = reader.Channels;
                sampleRate = reader.SampleRate;
                // Both values are zeroed together so callers never see a rate without a channel
                // count.
                if (channels <= 0 || sampleRate <= 0) { channels = 0; sampleRate = 0; return; }

                long total = 0;
                try { total = reader.TotalSamples; } catch { total = 0; }
                // TotalSamples counts frames per channel. For example, 48000 stereo frames give a
                // 96000-float hint. An unknown or oversized hint falls back to 65536.
                long hint = total > 0 ? total * channels : 0;

                var buffer = new float[hint > 0 && hint < int.MaxValue ? (int)hint : 65536];
                int count = 0;
                // Each read pulls up to 16384 frames of interleaved samples.
                var chunk = new float[channels * 16384];
                int read;
                while ((read = reader.ReadSamples(chunk, 0, chunk.Length)) > 0)
                {
                    if (count + read > buffer.Length)
                    {
                        // Doubles the buffer, but always to at least enough for this read, capped
                        // at int.MaxValue.
                        long newSize = (long)buffer.Length * 2;
                        if (newSize < count + read) newSize = count + read;
                        if (newSize > int.MaxValue) newSize = int.MaxValue;
                        Array.Resize(ref buffer, (int)newSize);
                    }
                    Array.Copy(chunk, 0, buffer, count, read);
                    count += read;
                }

                if (count == 0) { samples = null; return; }
                // Trimmed so the length equals the samples actually read. CreateClip derives the
                // frame count from the array length.
                if (count != buffer.Length) Array.Resize(ref buffer, count);

                samples = buffer;
            }
        }
    }
}
