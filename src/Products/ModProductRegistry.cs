/*
 * Keeps a map from tier to contract item and returns the item stored for a tier, or null when that
 * tier has no entry.
 */
using System.Collections.Generic;

using MelonLoader;

using S1API.Items;
using S1API.Products;

using bigpimpin.Brothel;
using bigpimpin.Helper;

namespace bigpimpin.Products;

internal static class ModProductRegistry
{
    internal static void RegisterProducts()
    {
    }

    internal static ItemDefinition GetContract(EscortTier tier)
    {
        if (EscortContracts.TryGetValue(tier, out ItemDefinition contract))
            return contract;

        return null;
    }

    internal static Dictionary<EscortTier, ItemDefinition> EscortContracts = new();
}
