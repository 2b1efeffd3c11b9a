// Stand-in for the modding library's smoking action (S1API.Entities.Actions.NPCSmoking): drives the game NPC's SmokeCigarette.
using ScheduleOne.NPCs.Other;

namespace S1API.Entities.Actions
{
    public partial class NPCSmoking
    {
        public NPC Owner { get; internal set; }

        private SmokeCigarette Cigarette => Owner.S1NPC != null ? Owner.S1NPC.GetComponentInChildren<SmokeCigarette>(true) : null;

        public override bool IsActive => Cigarette != null && Cigarette.IsSmoking;

        public override void Begin() { Cigarette?.Begin(); }

        public override void End() { Cigarette?.End(); }
    }
}
