/*
 * Returns the bytes of a GLB model embedded in the executing assembly. The resource may be stored
 * either as plain GLB or as raw Deflate data. After the whole stream is read, data that does not
 * start with the GLB magic bytes is inflated. A missing resource or any exception during reading
 * or decompression is logged as an error, and the method returns null.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using bigpimpin.Helper;
using MelonLoader;

namespace bigpimpin.UI
{
    /// <summary>
    /// Lädt GLB-Modelle aus eingebetteten Ressourcen
    /// </summary>
    public static class GlbAssetProvider
    {
        /// <summary>
        /// Lädt GLB-Modell aus eingebetteter Ressource
        /// </summary>
        /// <param name="resourceName">Ressourcen-Name im Assembly</param>
        /// <returns>GLB-Bytes oder null</returns>
        public static byte[] LoadGLB(string resourceName)
        {
            try
            {
                // Benutze die Executing Assembly um die Ressourcen zu finden
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        MelonLogger.Error("[bigpimpin] GLB resource not found: " + resourceName);
                        // On a miss, every embedded resource name is logged at debug level to help
                        // match the expected name.
                        foreach (string name in asm.GetManifestResourceNames())
                        {
                            BPLog.Debug("[bigpimpin] Resource: " + name);
                        }
                        return null;
                    }

                    // ReadAll is used because a single Stream.Read may return fewer bytes than
                    // requested.
                    byte[] data = ReadAll(stream);

                    // Ohne glTF-Magic sind die Daten komprimiert und werden entpackt.
                    if (!HasGltfMagic(data))
                    {
                        // Data that is neither GLB nor valid Deflate makes DeflateStream throw,
                        // and the catch below turns that into null.
                        data = Inflate(data);
                    }

                    // The logged size is the final size, after any decompression.
                    BPLog.Debug("[bigpimpin] GLB loaded: " + resourceName + " (" + data.Length + " bytes)");
                    return data;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Error("[bigpimpin] GLB load failed: " + ex);
                return null;
            }
        }

        /// <summary>Liest einen Stream vollständig in ein Byte-Array.</summary>
        private static byte[] ReadAll(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[81920];
                int n;
                // Copies in 81920-byte chunks until Read returns 0, which marks the end of the
                // stream.
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    ms.Write(buffer, 0, n);
                return ms.ToArray();
            }
        }

        // GLB-Dateien beginnen mit "glTF".
        private static bool HasGltfMagic(byte[] data)
        {
            // Arrays shorter than four bytes, including empty ones, fail this check and go to
            // Inflate.
            return data != null && data.Length >= 4
                && data[0] == 0x67 && data[1] == 0x6C && data[2] == 0x54 && data[3] == 0x46;
        }

        // Entpackt rohe Deflate-Daten.
        private static byte[] Inflate(byte[] compressed)
        {
            using (var input = new MemoryStream(compressed))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var decompressed = new MemoryStream(compressed.Length * 2))
            {
                var buffer = new byte[81920];
                int n;
                while ((n = deflate.Read(buffer, 0, buffer.Length)) > 0)
                    decompressed.Write(buffer, 0, n);
                return decompressed.ToArray();
            }
        }
    }
}
