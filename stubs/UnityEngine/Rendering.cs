// Stand-in for UnityEngine meshes, renderers, materials, shaders (UnityEngine.CoreModule).
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1 }
    public enum IndexFormat { UInt32 = 1 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public partial struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public float this[int row, int column] { get => ToArray()[row * 4 + column]; set { var a = ToArray(); a[row * 4 + column] = value; this = FromArray(a); } }
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        float[] ToArray() => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        static Matrix4x4 FromArray(float[] R) => new Matrix4x4 { m00 = R[0], m01 = R[1], m02 = R[2], m03 = R[3], m10 = R[4], m11 = R[5], m12 = R[6], m13 = R[7], m20 = R[8], m21 = R[9], m22 = R[10], m23 = R[11], m30 = R[12], m31 = R[13], m32 = R[14], m33 = R[15] };
    }

    public sealed partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        /// <summary>
        /// Unlike vertices, these arrays are stored and returned by reference with no length check;
        /// Unity copies them and checks them against the vertex count.
        /// </summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public IndexFormat indexFormat { get; set; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Normals are left unchanged; Unity recomputes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// An unknown name yields a new empty shader here; Unity returns null.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; foreach (var kv in source.props) props[kv.Key] = kv.Value; }
        /// <summary>
        /// The three color and texture names count as present on every material, whatever the
        /// shader; Unity asks the shader.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name) || name == "_Color" || name == "_BaseColor" || name == "_MainTex";
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetInt(string name, int value) => props[name] = value;
        public void SetTexture(string name, Texture value) => props[name] = value;
        public void DisableKeyword(string k) { }
    }

    public partial class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool instanced;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// Derived from flags only; Unity reports whether any camera renders it.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public virtual Bounds bounds { get => new Bounds(transform.position, Vector3.zero); set { } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; instanced = false; } }
        public Material[] materials
        {
            get { Instance(); return (Material[])mats.Clone(); }
            set { mats = (Material[])value.Clone(); instanced = true; }
        }
        void Instance()
        {
            if (instanced) return;
            instanced = true;
            for (int i = 0; i < mats.Length; i++) if (mats[i] != null) mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
        }
        internal override void ResetForClone() { mats = (Material[])mats.Clone(); }
    }

    public partial class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return base.bounds;
                var lb = mf.sharedMesh.bounds;
                return new Bounds(transform.TransformPoint(lb.center), Vector3.Scale(lb.size, transform.lossyScale));
            }
            set { }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Bounds bounds
        {
            get { var t = rootBone != null ? rootBone : transform; return new Bounds(t.TransformPoint(localBounds.center), Vector3.Scale(localBounds.size, t.lossyScale)); }
            set { }
        }
    }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
