using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace bigpimpin.Compat
{
    /// <summary>
    /// Small helpers that wrap engine calls, casts and conversions in one place.
    /// </summary>
    internal static class GameCompat
    {
        internal const string S1Namespace = "ScheduleOne";

        internal static void SetMatrixElement(ref UnityEngine.Matrix4x4 m, int row, int column, float value)
        {
            m[row, column] = value;
        }

        /// <summary>
        /// Reference comparison on object; two nulls give false.
        /// </summary>
        internal static bool SameInstance(object a, object b) => a != null && b != null && a == b;

        // Copies a list and strips nulls.
        internal static List<T> ToManaged<T>(List<T> src) where T : class
        {
            if (src == null) return new List<T>();
            var dst = new List<T>(src.Count);
            foreach (var entry in src) if (entry != null) dst.Add(entry);
            return dst;
        }

        internal static T As<T>(object obj) where T : class
        {
            return obj as T;
        }

        internal static Type TypeOf<T>() => typeof(T);

        internal static T[] RefArray<T>(int n) => new T[n];

        // All loaded objects of the given type, nulls stripped.
        internal static List<Object> FindObjectsByType(Type t)
        {
            var list = new List<Object>();
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not just scene
            // objects.
            var arr = UnityEngine.Resources.FindObjectsOfTypeAll(t);
            if (arr == null) return list;
            // Unity's overloaded != also drops destroyed objects, not only true nulls.
            foreach (var el in arr) if (el != null) list.Add(el);
            return list;
        }

        internal static UnityEngine.Events.UnityAction ToUnityAction(System.Action a)
            => new UnityEngine.Events.UnityAction(a.Invoke);

        internal static T TryCast<T>(this object self) where T : class => self as T;
        /// <summary>
        /// Throws on a type mismatch, unlike TryCast, which returns null.
        /// </summary>
        internal static T Cast<T>(this object self) where T : class => (T)self;

        /// <summary>
        /// Unity's overloaded comparison applies, so a destroyed object counts as not alive.
        /// </summary>
        internal static bool Alive(UnityEngine.Object o)
        {
            return o != null;
        }
    }
}
