// Stand-in for UnityEngine ScriptableObject, Resources, LayerMask, Physics, colliders, Animation (UnityEngine.CoreModule and modules).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T));
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindObjectsOfType(type, true);
    }

    public partial struct LayerMask
    {
        public static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
    }

    public static partial class Physics
    {
        /// <summary>
        /// Always reports no hit; Unity casts the ray against scene colliders.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
    }

    public partial class Collider : Component { }
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public sealed partial class CanvasRenderer : Component { }

    public enum WrapMode { Loop = 2 }

    public sealed partial class AnimationClip : Object
    {
        public WrapMode wrapMode { get; set; }
        public float length { get; set; } = 1f;
        public bool legacy { get; set; } = true;
        public Dictionary<(string path, Type type, string property), AnimationCurve> curves { get; } = new Dictionary<(string path, Type type, string property), AnimationCurve>();
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) { if (curve == null) curves.Remove((relativePath, type, propertyName)); else curves[(relativePath, type, propertyName)] = curve; }
    }

    public sealed partial class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; internal set; }
        public bool enabled { get; set; }
    }

    public sealed partial class Animation : Behaviour
    {
        readonly List<AnimationState> states = new List<AnimationState>();
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public bool isPlaying => states.Any(s => s.enabled);
        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public void AddClip(AnimationClip c, string newName) { states.RemoveAll(s => s.name == newName); states.Add(new AnimationState { clip = c, name = newName }); }
        public AnimationClip GetClip(string name) => this[name]?.clip;
        /// <summary>
        /// Play only marks one state enabled and no time passes, so isPlaying stays true, unlike
        /// Unity, where a non-looping clip stops at its end.
        /// </summary>
        public bool Play(string animation)
        {
            var st = this[animation];
            if (st == null && clip != null && clip.name == animation) { AddClip(clip, animation); st = this[animation]; }
            if (st == null) return false;
            foreach (var s in states) s.enabled = false;
            st.enabled = true;
            return true;
        }
    }

    public partial struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; }
    }

    public partial class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        /// <summary>
        /// Tangents passed to Keyframe are dropped, so this interpolates linearly between
        /// neighbouring keys and clamps outside them; Unity evaluates a Hermite curve shaped by the
        /// tangents.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }
}
