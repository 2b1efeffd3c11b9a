/*
 * Serializable save records for escort inventories: one entry per location and tier, holding
 * stacks of definition id, quality and quantity.
 */
using System;
using System.Collections.Generic;

namespace bigpimpin.Brothel
{
    [Serializable]
    public class EscortInventorySaveEntry
    {
        public string LocationId;
        public int Tier;
        public List<EscortInventoryStack> Stacks;

        public EscortInventorySaveEntry()
        {
            // Starts empty rather than null.
            Stacks = new List<EscortInventoryStack>();
        }
    }

    [Serializable]
    public class EscortInventoryStack
    {
        public string DefinitionId;
        public int Quality;
        public int Quantity;
    }
}
