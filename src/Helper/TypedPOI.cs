/*
 * Pairs a world position with an EscortPOIType; Generic builds one tagged with the Generic type.
 */
using UnityEngine;

namespace bigpimpin.Helper
{
    public struct TypedPOI
    {
        public Vector3 Position;
        public EscortPOIType Type;

        public TypedPOI(Vector3 position, EscortPOIType type)
        {
            Position = position;
            Type = type;
        }

        public static TypedPOI Generic(Vector3 pos) => new TypedPOI(pos, EscortPOIType.Generic);
    }
}
