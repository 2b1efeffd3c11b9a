// Stand-in for the modding library's small namespaces (S1API.Items, .Products, .Storage, .Logging, .Utils, .Map).
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace S1API.Items
{
    public partial class ItemDefinition { }
}

namespace S1API.Products
{
    public partial class ProductDefinition : S1API.Items.ItemDefinition { }
}

namespace S1API.Storage
{
    public partial class StorageInstance { }
}

namespace S1API.Logging
{
    public static partial class Log
    {
        public static void Warning(string message) => Console.WriteLine("[S1API] [Warning] " + message);
    }
}

namespace S1API.Utils
{
    public static partial class ImageUtils
    {
        public static Sprite LoadImageFromResource(Assembly assembly, string resourceName, float pixelsPerUnit, FilterMode filterMode)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                var texture = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(texture, bytes.ToArray())) return null;
                texture.filterMode = filterMode;
                return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
            }
        }
    }
}

namespace S1API.Map
{
    // One wrapper per game delivery location (src only calls GetAll, and reads nothing from the wrappers).
    public partial class DeliveryLocation
    {
        public static DeliveryLocation[] GetAll() =>
            Array.ConvertAll(UnityEngine.Object.FindObjectsOfType<ScheduleOne.Economy.DeliveryLocation>(), _ => new DeliveryLocation());
    }
}
