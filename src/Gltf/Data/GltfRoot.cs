/*
 * Declares the glTF JSON document as plain serializable classes whose objects refer to one another
 * by integer index into GltfRoot's lists rather than by reference. Nullable ints mark keys that
 * may be absent, so a missing index is told apart from index 0.
 */
using System.Collections.Generic;

namespace bigpimpin.Gltf.Data
{
    /// <summary>
    /// The glTF JSON document. Field names mirror the glTF JSON keys so the data can be
    /// deserialized from the file as is; only the parts the importer reads are declared.
    /// </summary>
    [System.Serializable]
    internal sealed class GltfRoot
    {
        /// <summary>
        /// Index into scenes of the scene to show; null when the file names none.
        /// </summary>
        public int? scene;
        public List<GltfScene> scenes;
        public List<GltfNode> nodes;
        public List<GltfMesh> meshes;
        public List<GltfAccessor> accessors;
        public List<GltfBufferView> bufferViews;
        public List<GltfBuffer> buffers;
        public List<GltfMaterial> materials;
        public List<GltfTexture> textures;
        public List<GltfImage> images;
        public List<GltfSkin> skins;
        public List<GltfAnimation> animations;
    }

    [System.Serializable]
    internal sealed class GltfScene
    {
        public string name;
        public List<int> nodes;
    }

    [System.Serializable]
    internal sealed class GltfNode
    {
        public string name;
        /// <summary>
        /// Indices into nodes; per glTF, each child's transform is relative to this node.
        /// </summary>
        public List<int> children;
        public int? mesh;
        public int? skin;
        /// <summary>
        /// Per glTF, translation holds 3 floats, rotation a quaternion of 4 (x, y, z, w), scale 3,
        /// and matrix 16 in column-major order, given instead of the other three.
        /// </summary>
        public float[] translation;
        public float[] rotation;
        public float[] scale;
        public float[] matrix;
    }

    [System.Serializable]
    internal sealed class GltfMesh
    {
        public string name;
        public List<GltfPrimitive> primitives;
    }

    [System.Serializable]
    internal sealed class GltfPrimitive
    {
        /// <summary>
        /// Maps attribute names such as POSITION, NORMAL or TEXCOORD_0 to accessor indices.
        /// </summary>
        public Dictionary<string, int> attributes;
        public int? indices;
        public int? material;
        /// <summary>Topology; null means 4 (triangles), the only mode imported.</summary>
        public int? mode;
    }

    [System.Serializable]
    internal sealed class GltfAccessor
    {
        /// <summary>Null means the accessor's data is all zeros.</summary>
        public int? bufferView;
        public int byteOffset;
        /// <summary>
        /// A glTF component-type code; type names the element shape, such as SCALAR or VEC3, and
        /// count is the number of such elements, not of components.
        /// </summary>
        public int componentType;
        public bool normalized;
        public int count;
        public string type;
    }

    [System.Serializable]
    internal sealed class GltfBufferView
    {
        public int buffer;
        public int byteOffset;
        public int byteLength;
        /// <summary>
        /// Null means the elements are packed tightly, one straight after another.
        /// </summary>
        public int? byteStride;
    }

    [System.Serializable]
    internal sealed class GltfBuffer
    {
        public int byteLength;
        /// <summary>Null for the GLB's binary chunk; otherwise only base64 data URIs are read.</summary>
        public string uri;
    }

    [System.Serializable]
    internal sealed class GltfMaterial
    {
        public string name;
        public GltfPbrMetallicRoughness pbrMetallicRoughness;
    }

    [System.Serializable]
    internal sealed class GltfPbrMetallicRoughness
    {
        public float[] baseColorFactor;
        public GltfTextureInfo baseColorTexture;
    }

    [System.Serializable]
    internal sealed class GltfTextureInfo
    {
        /// <summary>
        /// Index into the root's textures list, whose source in turn indexes images.
        /// </summary>
        public int index;
    }

    [System.Serializable]
    internal sealed class GltfTexture
    {
        public int? source;
    }

    [System.Serializable]
    internal sealed class GltfImage
    {
        public string name;
        public int? bufferView;
        public string mimeType;
        public string uri;
    }

    [System.Serializable]
    internal sealed class GltfSkin
    {
        public List<int> joints;
        /// <summary>
        /// Accessor index of one 4x4 matrix per joint, in the order of joints.
        /// </summary>
        public int? inverseBindMatrices;
        public int? skeleton;
    }
}
