/*
 * Gives an EscortSlotBase subclass a distinct slot id, the MidnightSuites location, and a default
 * first and last name.
 */
using EscortTier = bigpimpin.Brothel.EscortTier;

namespace bigpimpin.NPC
{
    public sealed class EscortMidnightPresidentialNPC : EscortSlotBase
    {
        protected override string SlotId         => "bp_escort_midnight_pres";
        public  override string LocationId       => EscortLocations.MidnightSuites;
        protected override string DefaultFirstName => "Evangeline";
        protected override string DefaultLastName  => "Vanderdam";
    }
}
