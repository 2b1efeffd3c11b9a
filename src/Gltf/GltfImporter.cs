/*
 * Turns the bytes of a GLB file into a Unity object tree in one call to Load, after the fluent
 * setters have chosen whether animations and skins are read and what the root is called. Load
 * splits the container into its JSON and binary chunks and deserializes the JSON into GltfRoot.
 * Build then makes one Transform per node, links parents, attaches meshes and adds animation clips
 * last. All geometry, skin and animation data goes through Read, which resolves accessors to
 * buffer views and buffers. The parsed document, binary chunk, node array and caches are instance
 * fields that each Load replaces, so an importer handles one load at a time while its settings
 * carry over between loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using bigpimpin.Gltf.Data;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace bigpimpin.Gltf
{
    /// <summary>
    /// Imports a binary glTF (GLB) model into a GameObject hierarchy: nodes with their transforms,
    /// meshes, base-colour materials, skinned meshes and legacy animation clips.
    /// glTF is right-handed and Unity left-handed, so the X axis is mirrored: positions, normals
    /// and translations negate x, rotations become (x, -y, -z, w), matrices become S·M·S with
    /// S = diag(-1, 1, 1, 1), and triangle winding is reversed. Texture V is flipped (1 - v).
    /// Data that is not a GLB returns null; malformed GLB or glTF data throws.
    /// </summary>
    public sealed class GltfImporter
    {
        /// <summary>
        /// Compared with little-endian 32-bit words: the first against the file's opening word, the
        /// other two against each chunk header's type field.
        /// </summary>
        private const uint Magic = 0x46546C67, ChunkJson = 0x4E4F534A, ChunkBin = 0x004E4942;

        /// <summary>
        /// Both flags start false and the name starts as "GltfModel"; they stay set across Load
        /// calls on the same importer.
        /// </summary>
        private bool _importAnimations;
        private bool _importSkins;
        private string _name = "GltfModel";

        /// <summary>
        /// State of the current load: the parsed JSON, the GLB binary chunk and one Transform per
        /// glTF node, indexed like the nodes list.
        /// </summary>
        private GltfRoot _gltf;
        private byte[] _bin;
        private Transform[] _nodes;
        /// <summary>
        /// Per-load caches, cleared at the start of every Load: decoded data-URI buffers by buffer
        /// index, materials by material index (-1 for primitives with none) and meshes by a
        /// "mesh/primitive/skin" key.
        /// </summary>
        private readonly Dictionary<int, byte[]> _uriBuffers = new Dictionary<int, byte[]>();
        private readonly Dictionary<int, Material> _materials = new Dictionary<int, Material>();
        private readonly Dictionary<string, Mesh> _meshes = new Dictionary<string, Mesh>();

        /// <summary>
        /// Each setter returns the importer so calls chain, for example new
        /// GltfImporter().ImportSkins(true).SetName("Car").Load(bytes).
        /// </summary>
        public GltfImporter ImportAnimations(bool value) { _importAnimations = value; return this; }

        public GltfImporter ImportSkins(bool value) { _importSkins = value; return this; }

        public GltfImporter SetName(string name) { _name = name; return this; }

        public GameObject Load(byte[] data)
        {
            // The 12-byte header holds magic, version and total length; data that is too short or
            // has the wrong magic counts as not a GLB and gives null, not an exception.
            if (data == null || data.Length < 12 || BitConverter.ToUInt32(data, 0) != Magic) return null;
            uint version = BitConverter.ToUInt32(data, 4);
            if (version != 2) throw new InvalidDataException("GLB version " + version + " is not supported");
            // The declared length is capped at the real array size, so a header claiming more
            // bytes than were supplied cannot send the chunk loop past the array.
            long length = Math.Min(BitConverter.ToUInt32(data, 8), (uint)data.Length);
            string json = null;
            // Reset so a binary chunk from an earlier load is never reused when this file has
            // none.
            _bin = null;
            // Each chunk is an 8-byte header (size, type) followed by its data; fewer than 8
            // trailing bytes end the loop, only the first JSON and the first binary chunk are
            // kept, and other chunk types are skipped.
            for (long at = 12; at + 8 <= length;)
            {
                int size = BitConverter.ToInt32(data, (int)at);
                uint type = BitConverter.ToUInt32(data, (int)at + 4);
                at += 8;
                // A negative size, or one reaching past the capped length, rejects the whole file.
                if (size < 0 || at + size > length) throw new InvalidDataException("GLB chunk runs past the end of the file");
                if (type == ChunkJson && json == null) json = Encoding.UTF8.GetString(data, (int)at, size);
                else if (type == ChunkBin && _bin == null) { _bin = new byte[size]; Buffer.BlockCopy(data, (int)at, _bin, 0, size); }
                at += size;
            }
            if (json == null) throw new InvalidDataException("GLB has no JSON chunk");
            _gltf = JsonConvert.DeserializeObject<GltfRoot>(json) ?? throw new InvalidDataException("GLB JSON chunk is empty");
            // Cleared before building so materials, meshes and buffers of the previous model are
            // not picked up again by index.
            _uriBuffers.Clear(); _materials.Clear(); _meshes.Clear();

            var root = new GameObject(_name);
            // Any exception while building destroys the partial root and rethrows, so a failed
            // load leaves no objects in the scene and the caller still sees the original error.
            try
            {
                Build(root);
                return root;
            }
            catch
            {
                Object.DestroyImmediate(root);
                throw;
            }
        }

        /// <summary>
        /// Works in passes because glTF nodes may name children and joints by any index. All
        /// Transforms exist before any is reparented. Meshes are attached only once the hierarchy
        /// is complete, so skins can resolve any joint node. Animations come last because their
        /// curves are bound by paths through the final hierarchy.
        /// </summary>
        private void Build(GameObject root)
        {
            var nodes = _gltf.nodes ?? new List<GltfNode>();
            _nodes = new Transform[nodes.Count];
            // Every node starts under the root, so a failure part way leaves nothing outside it.
            for (int i = 0; i < nodes.Count; i++)
            {
                // An unnamed node at index 3 is called "Node3".
                var t = new GameObject(string.IsNullOrEmpty(nodes[i].name) ? "Node" + i : nodes[i].name).transform;
                t.SetParent(root.transform, false);
                SetLocalPose(t, nodes[i]);
                _nodes[i] = t;
            }
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i].children != null)
                    foreach (int c in nodes[i].children) _nodes[c].SetParent(_nodes[i], false);
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i].mesh.HasValue) AddMesh(_nodes[i], nodes[i]);
            if (_importAnimations && _gltf.animations != null && _gltf.animations.Count > 0) AddAnimations(root);
        }

        private static void SetLocalPose(Transform t, GltfNode n)
        {
            // A 16-value matrix takes priority and the TRS fields are then ignored; the mirrored
            // matrix is split into position, rotation and scale.
            if (n.matrix != null && n.matrix.Length == 16)
            {
                // Column-major; the columns of S·M·S.
                float[] m = n.matrix;
                var c0 = new Vector3(m[0], -m[1], -m[2]);
                var c1 = new Vector3(-m[4], m[5], m[6]);
                var c2 = new Vector3(-m[8], m[9], m[10]);
                // Scale is the length of each mirrored column, and when the columns form a
                // left-handed basis (negative triple product) the x scale is negated. For example,
                // a matrix with m[0] = -1 and otherwise identity gives c0 = (-1, 0, 0) and
                // Cross(c0, c1) = (0, 0, -1); its dot product with c2 is -1, so the scale becomes
                // (-1, 1, 1).
                var s = new Vector3(c0.magnitude, c1.magnitude, c2.magnitude);
                if (Vector3.Dot(Vector3.Cross(c0, c1), c2) < 0f) s.x = -s.x;
                t.localPosition = new Vector3(-m[12], m[13], m[14]);
                // Rotation takes the z column as forward and the y column as up; the x column
                // contributes only its length and, through the sign above, the mirroring.
                t.localRotation = Quaternion.LookRotation(c2, c1);
                t.localScale = s;
                return;
            }
            // Translation, rotation and scale each apply only when present with the right length;
            // a missing one leaves the new Transform's default (zero position, identity rotation,
            // unit scale). Scale needs no mirroring.
            if (n.translation != null && n.translation.Length == 3)
                t.localPosition = new Vector3(-n.translation[0], n.translation[1], n.translation[2]);
            if (n.rotation != null && n.rotation.Length == 4)
                t.localRotation = new Quaternion(n.rotation[0], -n.rotation[1], -n.rotation[2], n.rotation[3]);
            if (n.scale != null && n.scale.Length == 3)
                t.localScale = new Vector3(n.scale[0], n.scale[1], n.scale[2]);
        }

        /// <summary>
        /// Skin data is used only after ImportSkins(true); otherwise a skinned glTF mesh becomes a
        /// plain MeshFilter and MeshRenderer.
        /// </summary>
        private void AddMesh(Transform t, GltfNode n)
        {
            var gm = _gltf.meshes[n.mesh.Value];
            var prims = gm.primitives ?? new List<GltfPrimitive>();
            int? skinIndex = _importSkins ? n.skin : null;
            GltfSkin skin = skinIndex.HasValue ? _gltf.skins[skinIndex.Value] : null;
            for (int p = 0; p < prims.Count; p++)
            {
                var prim = prims[p];
                // Only triangle primitives are built (mode 4, which is also the default when mode
                // is absent); other primitives are skipped but keep their index, so child names
                // and cache keys still follow each primitive's position in the list.
                if ((prim.mode ?? 4) != 4) continue;
                // One primitive sits on the node itself; several get a child each.
                GameObject go = t.gameObject;
                // With two or more primitives, primitive 1 of node "Body" goes on a child named
                // "Body_1".
                if (prims.Count > 1)
                {
                    go = new GameObject(t.name + "_" + p);
                    go.transform.SetParent(t, false);
                }
                // The skin index is part of the key because a skinned mesh carries bone weights
                // and bindposes. Mesh 2, primitive 0 gives "2/0/" without a skin and "2/0/1" with
                // skin 1, and nodes with the same key share one Mesh.
                string key = n.mesh.Value + "/" + p + "/" + skinIndex;
                if (!_meshes.TryGetValue(key, out var mesh))
                    _meshes[key] = mesh = BuildMesh(prim, skin, (string.IsNullOrEmpty(gm.name) ? "Mesh" + n.mesh.Value : gm.name) + (prims.Count > 1 ? "_" + p : ""));
                var mat = GetMaterial(prim.material);
                if (skin == null)
                {
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                    continue;
                }
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                // Bones follow the order of skin.joints, the same order BuildMesh uses for
                // bindposes and the order that JOINTS_0 values index into.
                var bones = (skin.joints ?? new List<int>()).Select(j => _nodes[j]).ToArray();
                smr.bones = bones;
                // Without a skeleton node, the root bone is the first joint that is not below any
                // other joint; the o != b test is needed because IsChildOf counts a transform as
                // its own child. With no joints the mesh's own node is used.
                smr.rootBone = skin.skeleton.HasValue ? _nodes[skin.skeleton.Value]
                    : bones.FirstOrDefault(b => !bones.Any(o => o != b && b.IsChildOf(o))) ?? t;
                smr.sharedMesh = mesh;
                smr.sharedMaterial = mat;
                // The bounds come from the mesh's bind-pose vertices.
                smr.localBounds = mesh.bounds;
            }
        }

        private Mesh BuildMesh(GltfPrimitive prim, GltfSkin skin, string name)
        {
            var a = prim.attributes ?? throw new InvalidDataException("Mesh primitive has no attributes");
            if (!a.TryGetValue("POSITION", out int posIndex)) throw new InvalidDataException("Mesh primitive has no POSITION");
            var verts = ReadVec3(posIndex);
            var mesh = new Mesh { name = name };
            // Past 65535 vertices 16-bit indices are too small, so 32-bit indices are chosen
            // before vertices and triangles are assigned.
            if (verts.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            if (a.TryGetValue("NORMAL", out int nrm)) mesh.normals = ReadVec3(nrm);
            if (a.TryGetValue("TEXCOORD_0", out int tc))
            {
                // Only the first two components of each element are used, whatever k is; the
                // element count is f.Length / k.
                float[] f = Read(tc, out int k);
                var uv = new Vector2[f.Length / k];
                for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(f[i * k], 1f - f[i * k + 1]);
                mesh.uv = uv;
            }
            // Without an index accessor the vertices are taken in order, three per triangle.
            int[] tris = prim.indices.HasValue
                ? Array.ConvertAll(Read(prim.indices.Value, out _), f => (int)f)
                : Enumerable.Range(0, verts.Length).ToArray();
            if (tris.Length % 3 != 0 || tris.Any(i => i < 0 || i >= verts.Length))
                throw new InvalidDataException("Mesh indices do not form triangles over its vertices");
            // Swapping the second and third index reverses the winding, so (0, 1, 2) becomes (0,
            // 2, 1); without it, mirroring X would turn the faces inside out.
            for (int i = 0; i < tris.Length; i += 3) { int s = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = s; }
            mesh.triangles = tris;

            if (skin != null)
            {
                int jointCount = skin.joints?.Count ?? 0;
                // Weights are read only when both JOINTS_0 and WEIGHTS_0 exist, and only these
                // first four influences per vertex.
                if (a.TryGetValue("JOINTS_0", out int ji) && a.TryGetValue("WEIGHTS_0", out int wi))
                {
                    float[] j = Read(ji, out int jk), w = Read(wi, out int wk);
                    var bw = new BoneWeight[verts.Length];
                    for (int i = 0; i < bw.Length; i++)
                    {
                        // Weights are divided by their sum so they add up to 1: 0.5, 0.3, 0.1, 0
                        // (sum 0.9) become about 0.556, 0.333, 0.111, 0. Weights that sum to zero
                        // or less stay unchanged, because the sum is replaced by 1.
                        float sum = w[i * wk] + w[i * wk + 1] + w[i * wk + 2] + w[i * wk + 3];
                        if (sum <= 0f) sum = 1f;
                        bw[i] = new BoneWeight
                        {
                            boneIndex0 = (int)j[i * jk], boneIndex1 = (int)j[i * jk + 1], boneIndex2 = (int)j[i * jk + 2], boneIndex3 = (int)j[i * jk + 3],
                            weight0 = w[i * wk] / sum, weight1 = w[i * wk + 1] / sum, weight2 = w[i * wk + 2] / sum, weight3 = w[i * wk + 3] / sum,
                        };
                    }
                    mesh.boneWeights = bw;
                }
                // One bindpose per joint; with no inverseBindMatrices accessor every bindpose is
                // the identity.
                var binds = new Matrix4x4[jointCount];
                float[] ibm = skin.inverseBindMatrices.HasValue ? Read(skin.inverseBindMatrices.Value, out _) : null;
                for (int b = 0; b < jointCount; b++)
                {
                    if (ibm == null) { binds[b] = Matrix4x4.identity; continue; }
                    var m = new Matrix4x4();
                    for (int r = 0; r < 4; r++)
                        for (int c = 0; c < 4; c++)
                            m[r, c] = ibm[b * 16 + c * 4 + r] * ((r == 0) != (c == 0) ? -1f : 1f);
                    binds[b] = m;
                }
                mesh.bindposes = binds;
            }
            mesh.RecalculateBounds();
            // Normals are computed only when the file has none, and only after the triangles are
            // set, which the calculation needs.
            if (!a.ContainsKey("NORMAL")) mesh.RecalculateNormals();
            return mesh;
        }

        private Material GetMaterial(int? index)
        {
            // Primitives without a material share one default material under key -1, named
            // "Material-1".
            int key = index ?? -1;
            if (_materials.TryGetValue(key, out var m)) return m;
            var gm = index.HasValue ? _gltf.materials[index.Value] : null;
            // Every material uses the URP Lit shader, and only the base colour and the base colour
            // texture are carried over.
            m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.name = string.IsNullOrEmpty(gm?.name) ? "Material" + key : gm.name;
            var pbr = gm?.pbrMetallicRoughness;
            float[] f = pbr?.baseColorFactor;
            // A baseColorFactor of exactly four values becomes the RGBA base colour; anything else
            // gives white.
            m.SetColor("_BaseColor", f != null && f.Length == 4 ? new Color(f[0], f[1], f[2], f[3]) : Color.white);
            if (pbr?.baseColorTexture != null)
            {
                var tex = LoadTexture(pbr.baseColorTexture.index);
                // A texture that fails to load leaves the material with its colour only.
                if (tex != null) m.SetTexture("_BaseMap", tex);
            }
            return _materials[key] = m;
        }

        /// <summary>
        /// Image bytes come from a buffer view or an embedded data URI; an image with no source, or
        /// one with an external file URI, gives null.
        /// </summary>
        private Texture2D LoadTexture(int index)
        {
            int? source = _gltf.textures[index].source;
            if (!source.HasValue) return null;
            var img = _gltf.images[source.Value];
            byte[] bytes;
            if (img.bufferView.HasValue)
            {
                var view = _gltf.bufferViews[img.bufferView.Value];
                bytes = new byte[view.byteLength];
                Buffer.BlockCopy(BufferBytes(view.buffer), view.byteOffset, bytes, 0, view.byteLength);
            }
            else if (img.uri != null && img.uri.StartsWith("data:")) bytes = DataUri(img.uri);
            else return null;
            // The 2x2 size is a placeholder that LoadImage replaces with the decoded image's size
            // and pixels; if decoding fails, the method returns null.
            var tex = new Texture2D(2, 2);
            tex.name = string.IsNullOrEmpty(img.name) ? "Texture" + index : img.name;
            return tex.LoadImage(bytes) ? tex : null;
        }

        /// <summary>
        /// All clips go into one legacy Animation component on the root, one clip per glTF
        /// animation, and the first becomes the default clip.
        /// </summary>
        private void AddAnimations(GameObject root)
        {
            var anim = root.AddComponent<Animation>();
            for (int i = 0; i < _gltf.animations.Count; i++)
            {
                var ga = _gltf.animations[i];
                var clip = new AnimationClip { legacy = true, length = 0f };
                clip.name = string.IsNullOrEmpty(ga.name) ? "Animation" + i : ga.name;
                // Two animations both named "Walk" at indices 0 and 1 give clips "Walk" and
                // "Walk_1".
                if (anim.GetClip(clip.name) != null) clip.name += "_" + i;
                foreach (var ch in ga.channels ?? new List<GltfAnimationChannel>())
                {
                    string path = ch.target?.path;
                    // Only translation, rotation and scale channels are imported; any other path,
                    // and channels without a target node, are skipped.
                    string prop = path == "translation" ? "localPosition" : path == "rotation" ? "localRotation" : path == "scale" ? "localScale" : null;
                    if (prop == null || ch.target.node == null) continue;
                    var sampler = ga.samplers[ch.sampler];
                    float[] times = Read(sampler.input, out _);
                    float[] values = Read(sampler.output, out int comps);
                    bool cubic = sampler.interpolation == "CUBICSPLINE", step = sampler.interpolation == "STEP";
                    // Curves bind by the path from the root, for example "Armature/Hips", which is
                    // why the hierarchy has to be complete first.
                    string nodePath = PathOf(_nodes[ch.target.node.Value], root.transform);
                    for (int c = 0; c < comps; c++)
                    {
                        // The same mirroring as for node poses: translation x and rotation y and z
                        // change sign.
                        float sign = (path == "translation" && c == 0) || (path == "rotation" && (c == 1 || c == 2)) ? -1f : 1f;
                        // Cubic-spline output holds (in-tangent, value, out-tangent) per key.
                        float Value(int k, int part) => sign * values[(cubic ? 3 * k + part : k) * comps + c];
                        var keys = new Keyframe[times.Length];
                        for (int k = 0; k < keys.Length; k++)
                        {
                            float v = Value(k, 1);
                            // For linear keys each tangent is the slope to the neighbouring key;
                            // the last key reuses its incoming slope and the first its outgoing
                            // one, so values 0 at time 0 and 2 at time 1 give slope 2 on both
                            // keys. Time gaps are clamped to 1e-6 so equal times never divide by
                            // zero.
                            float prev = k > 0 ? (v - Value(k - 1, 1)) / Math.Max(times[k] - times[k - 1], 1e-6f) : 0f;
                            float next = k < keys.Length - 1 ? (Value(k + 1, 1) - v) / Math.Max(times[k + 1] - times[k], 1e-6f) : prev;
                            if (k == 0) prev = next;
                            // Cubic-spline keys take the file's in and out tangents as they are;
                            // step keys get infinite tangents, which Unity curves evaluate as
                            // holding the value until the next key.
                            keys[k] = cubic ? new Keyframe(times[k], v, Value(k, 0), Value(k, 2))
                                : step ? new Keyframe(times[k], v, float.PositiveInfinity, float.PositiveInfinity)
                                : new Keyframe(times[k], v, prev, next);
                        }
                        // Each component gets its own curve, so component 3 of a rotation channel
                        // becomes "localRotation.w".
                        clip.SetCurve(nodePath, typeof(Transform), prop + "." + "xyzw"[c], new AnimationCurve(keys));
                    }
                    // The clip length is the latest key time over all channels, starting from 0.
                    if (times.Length > 0) clip.length = Math.Max(clip.length, times[times.Length - 1]);
                }
                anim.AddClip(clip, clip.name);
                if (i == 0) anim.clip = clip;
            }
        }

        /// <summary>
        /// Names are collected from the node up to, but not including, the root, so the root itself
        /// gives an empty path.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            var names = new List<string>();
            for (; t != null && t != root; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }

        private Vector3[] ReadVec3(int accessor)
        {
            float[] f = Read(accessor, out int k);
            // Position and normal accessors must be VEC3, otherwise the load fails.
            if (k != 3) throw new InvalidDataException("Accessor " + accessor + " is not VEC3");
            var v = new Vector3[f.Length / 3];
            for (int i = 0; i < v.Length; i++) v[i] = new Vector3(-f[i * 3], f[i * 3 + 1], f[i * 3 + 2]);
            return v;
        }

        /// <summary>An accessor's elements as floats, components flattened; normalized integers map to 0..1 (or -1..1).</summary>
        private float[] Read(int index, out int comps)
        {
            var acc = _gltf.accessors[index];
            // Matrix types count all their elements as components, so MAT4 gives 16.
            comps = acc.type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, "MAT4" => 16, _ => throw new InvalidDataException("Accessor type " + acc.type) };
            var result = new float[acc.count * comps];
            // An accessor without a buffer view returns all zeros of the right length.
            if (!acc.bufferView.HasValue) return result;
            var view = _gltf.bufferViews[acc.bufferView.Value];
            byte[] buf = BufferBytes(view.buffer);
            int size = acc.componentType switch { 5120 or 5121 => 1, 5122 or 5123 => 2, 5125 or 5126 => 4, _ => throw new InvalidDataException("Component type " + acc.componentType) };
            // Without a byteStride the elements are packed tightly: a float VEC3 has stride 4 × 3
            // = 12.
            int stride = view.byteStride ?? size * comps;
            long start = (long)view.byteOffset + acc.byteOffset;
            long end = Math.Min(buf.Length, (long)view.byteOffset + view.byteLength);
            // The last element must end inside both the buffer view and the buffer; for 10 float
            // VEC3 elements at stride 12 that is start + 9 × 12 + 12 = start + 120 ≤ end. A
            // negative count is rejected too.
            if (acc.count < 0 || (acc.count > 0 && start + (long)(acc.count - 1) * stride + size * comps > end))
                throw new InvalidDataException("Accessor " + index + " runs past its buffer view");
            for (int i = 0; i < acc.count; i++)
                for (int c = 0; c < comps; c++)
                {
                    int o = (int)(start + (long)i * stride + c * size);
                    result[i * comps + c] = acc.componentType switch
                    {
                        5126 => BitConverter.ToSingle(buf, o),
                        5125 => BitConverter.ToUInt32(buf, o),
                        5121 => acc.normalized ? buf[o] / 255f : buf[o],
                        5123 => acc.normalized ? BitConverter.ToUInt16(buf, o) / 65535f : BitConverter.ToUInt16(buf, o),
                        5120 => acc.normalized ? Math.Max((sbyte)buf[o] / 127f, -1f) : (sbyte)buf[o],
                        _ => acc.normalized ? Math.Max(BitConverter.ToInt16(buf, o) / 32767f, -1f) : BitConverter.ToInt16(buf, o),
                    };
                }
            return result;
        }

        /// <summary>
        /// A buffer without a uri is the GLB's own binary chunk; a buffer with a uri is decoded
        /// once per load and then served from the cache.
        /// </summary>
        private byte[] BufferBytes(int index)
        {
            var b = _gltf.buffers[index];
            if (b.uri == null) return _bin ?? throw new InvalidDataException("GLB has no binary chunk");
            if (!_uriBuffers.TryGetValue(index, out var bytes)) _uriBuffers[index] = bytes = DataUri(b.uri);
            return bytes;
        }

        /// <summary>
        /// Only base64 data URIs are accepted: anything that doesn't start with "data:" or lacks
        /// ";base64," throws NotSupportedException, and the payload starts right after that
        /// 8-character marker.
        /// </summary>
        private static byte[] DataUri(string uri)
        {
            int at = uri.IndexOf(";base64,", StringComparison.Ordinal);
            if (!uri.StartsWith("data:") || at < 0) throw new NotSupportedException("External glTF resource: " + uri);
            return Convert.FromBase64String(uri.Substring(at + 8));
        }
    }
}
