/*
 * Records a lease's slot, escort, location, token and released flag, plus the last teleport
 * placement applied to it.
 */
using UnityEngine;

namespace bigpimpin.NPC
{
    public sealed class EscortSlotLease
    {
        internal EscortSlotBase Slot;
        internal string EscortId;
        internal string LocationId;
        internal int Token;
        internal bool Released;

        internal bool PlacementApplied;
        internal Vector3 LastTeleportPos;
        internal float LastTeleportYaw;
    }
}
