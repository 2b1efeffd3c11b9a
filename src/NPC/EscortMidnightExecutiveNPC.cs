/*
 * Gives an EscortSlotBase subclass a slot id, the MidnightSuites location, and a default first and
 * last name.
 */
using EscortTier = bigpimpin.Brothel.EscortTier;

namespace bigpimpin.NPC
{
    public sealed class EscortMidnightExecutiveNPC : EscortSlotBase
    {
        protected override string SlotId          => "bp_escort_midnight_exec";
        public  override string LocationId        => EscortLocations.MidnightSuites;
        protected override string DefaultFirstName => "Mercedes";
        protected override string DefaultLastName  => "Diamond";
    }
}
