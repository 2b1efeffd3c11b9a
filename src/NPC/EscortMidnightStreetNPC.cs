/*
 * Gives an EscortSlotBase subclass a slot id, the MidnightSuites location, and default first and
 * last names.
 */
using EscortTier = bigpimpin.Brothel.EscortTier;

namespace bigpimpin.NPC
{
    public sealed class EscortMidnightStreetNPC : EscortSlotBase
    {
        protected override string SlotId         => "bp_escort_midnight_street";
        public  override string LocationId       => EscortLocations.MidnightSuites;
        protected override string DefaultFirstName => "Shay";
        protected override string DefaultLastName  => "Shay";
    }
}
