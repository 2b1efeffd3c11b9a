/*
 * Loads a PNG embedded in the executing assembly and turns it into a Unity sprite.
 * LoadResourceBytes reads the manifest resource. LoadSprite decodes those bytes into a texture and
 * wraps the whole texture in a sprite with a centered pivot. A missing or empty resource, a failed
 * decode, or an exception during texture or sprite creation is logged as an error, and the method
 * returns null.
 */
using System;
using System.IO;
using System.Reflection;
using bigpimpin.Helper;
using MelonLoader;

namespace bigpimpin.UI
{
    /// <summary>
    /// Lädt Texturen aus eingebetteten Ressourcen
    /// </summary>
    public static class AssetLoader
    {
        /// <summary>
        /// Lädt eine PNG-Textur aus eingebetteten Ressourcen als Sprite
        /// </summary>
        /// <param name="resourceName">Ressourcen-Name im Assembly</param>
        /// <returns>Sprite oder null</returns>
        public static UnityEngine.Sprite LoadSprite(string resourceName)
        {
            // Ressourcen-Bytes laden
            byte[] textureData = LoadResourceBytes(resourceName);
            
            if (textureData == null || textureData.Length == 0)
            {
                MelonLogger.Error($"[bigpimpin] KRITISCH: Ressource '{resourceName}' nicht gefunden!");
                return null;
            }

            // Textur aus den Bytes laden und daraus das Sprite erstellen
            try
            {
                // The 2x2 size is only a starting size, because LoadImage resizes the texture to
                // the decoded image's dimensions.
                UnityEngine.Texture2D texture = new UnityEngine.Texture2D(2, 2);
                if (!UnityEngine.ImageConversion.LoadImage(texture, textureData))
                {
                    MelonLogger.Error($"[bigpimpin] ImageConversion.LoadImage FAILED");
                    return null;
                }
                
                // This flag keeps Resources.UnloadUnusedAssets from freeing the texture while the
                // sprite still uses it.
                texture.hideFlags |= UnityEngine.HideFlags.DontUnloadUnusedAsset;

                // The rect covers the whole decoded texture, and the pivot (0.5, 0.5) centers the
                // sprite on its position.
                return UnityEngine.Sprite.Create(
                    texture,
                    new UnityEngine.Rect(0f, 0f, texture.width, texture.height),
                    new UnityEngine.Vector2(0.5f, 0.5f)
                );
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[bigpimpin] Sprite load exception: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Hilfsmethode: Lädt Ressource als Bytes
        /// </summary>
        private static byte[] LoadResourceBytes(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    MelonLogger.Error($"[bigpimpin] Ressource NICHT gefunden: {resourceName}");
                    // When the name does not match, every embedded resource name is written to the
                    // debug log so the correct name can be found.
                    foreach (string name in asm.GetManifestResourceNames())
                    {
                        BPLog.Debug($"[bigpimpin] Verfügbare Ressource: {name}");
                    }
                    return null;
                }
                // The buffer is sized to the full stream length.
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                return data;
            }
        }
    }
}
