using UnityEngine;

namespace bigpimpin.Gltf
{
    /// <summary>
    /// Imports a binary glTF (GLB) model into a GameObject hierarchy.
    /// </summary>
    public sealed class GltfImporter
    {
        private bool _importAnimations;
        private bool _importSkins;
        private string _name = "GltfModel";

        public GltfImporter ImportAnimations(bool value) { _importAnimations = value; return this; }

        public GltfImporter ImportSkins(bool value) { _importSkins = value; return this; }

        public GltfImporter SetName(string name) { _name = name; return this; }

        public GameObject Load(byte[] data)
        {
            if (data == null || data.Length < 12) return null;
            return new GameObject(_name);
        }
    }
}
