/*
 * Gives an EscortSlotBase subclass its own slot id, the MidnightSuites location, and a default
 * first and last name.
 */
using EscortTier = bigpimpin.Brothel.EscortTier;

namespace bigpimpin.NPC
{
    public sealed class EscortMidnightMadamNPC : EscortSlotBase
    {
        protected override string SlotId          => "bp_escort_midnight_madam";
        public  override string LocationId        => EscortLocations.MidnightSuites;
        protected override string DefaultFirstName => "Amber";
        protected override string DefaultLastName  => "Sinclair";
    }
}
