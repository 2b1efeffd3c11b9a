// Stand-in for the game's ScheduleOne.NPCs.Other.SmokeCigarette (Assembly-CSharp): the NPC it belongs to.
namespace ScheduleOne.NPCs.Other
{
    public partial class SmokeCigarette
    {
        public void Awake()
        {
            _npc = GetComponentInParent<NPC>();
        }
    }
}
