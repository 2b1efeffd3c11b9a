using System;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using ScheduleOne.Product;
using ScheduleOne.UI.Phone.ProductManagerApp;
using bigpimpin.Products;

namespace bigpimpin.Patches
{
    /// <summary>
    /// Once a product list entry is created for an escort product, the escort entries are moved
    /// to the end of the list. The list can be rebuilt with new entries at any time, so a postfix
    /// on CreateEntry keeps the escort rows at the end as new entries appear.
    /// </summary>
    [HarmonyPatch(typeof(ProductManagerApp), "CreateEntry")]
    internal static class Patch_ProductManagerApp_CreateEntry
    {
        private static int _logCount;

        [HarmonyPostfix]
        private static void Postfix(ProductManagerApp __instance, ProductDefinition definition)
        {
            // A postfix runs inside the game's CreateEntry call, so any exception is caught here
            // rather than breaking list creation.
            try
            {
                if (__instance == null || definition == null) return;
                if (!EscortProductRegistry.IsEscortProduct(definition)) return;
                // CreateEntry runs for every entry on each rebuild, so logging stops after four
                // messages.
                if (_logCount < 4)
                {
                    _logCount++;
                    MelonLogger.Msg($"CreateEntry postfix for escort '{definition.ID}'.");
                }
                Patch_ProductManagerApp_Start.EnsureAndMoveEscorts(__instance);
            }
            catch (Exception e) { MelonLogger.Warning("Move escort product entry failed: " + e.Message); }
        }
    }

    /// <summary>
    /// The detail panel's price input field is limited to three characters, which cannot hold
    /// escort prices. For escort products the character limit is removed and the current price
    /// from the product manager is written into the field without raising its change events.
    /// </summary>
    [HarmonyPatch(typeof(ProductAppDetailPanel), nameof(ProductAppDetailPanel.SetActiveProduct))]
    internal static class Patch_ProductAppDetailPanel_SetActiveProduct
    {
        private static bool _loggedOnce;

        [HarmonyPostfix]
        private static void Postfix(
            ProductAppDetailPanel __instance,
            ProductDefinition productDefinition)
        {
            try
            {
                if (__instance == null || productDefinition == null) return;

                // Only act on escort products.
                if (!EscortProductRegistry.TryResolveTier(productDefinition.ID, out _)) return;

                InputField inputField = __instance.ValueLabel;
                if (inputField == null) return;

                // A character limit of 0 means no limit.
                try { inputField.characterLimit = 0; } catch { }

                // Show the current price so the field text matches the stored price.
                try
                {
                    ScheduleOne.Product.ProductManager pm =
                        ScheduleOne.DevUtilities.NetworkSingleton<ScheduleOne.Product.ProductManager>.Instance;
                    // A missing or zero price leaves the field text as the panel set it.
                    if (pm != null && pm.ProductPrices != null &&
                        pm.ProductPrices.TryGetValue(productDefinition, out float p) && p > 0f)
                    {
                        // Fractional prices are shown rounded to whole numbers, e.g. 1249.6
                        // becomes "1250".
                        string canonical = ((int)System.Math.Round(p)).ToString();
                        // This skips the field's change handlers, while the fallback text
                        // assignment does raise them.
                        try { inputField.SetTextWithoutNotify(canonical); }
                        catch { inputField.text = canonical; }
                    }
                }
                catch { }

                if (!_loggedOnce)
                {
                    _loggedOnce = true;
                    MelonLogger.Msg("Escort price input uncapped (was 999).");
                }
            }
            catch (Exception e) { MelonLogger.Warning("Escort price input uncap failed: " + e.Message); }
        }
    }

    /// <summary>
    /// GetSaveString prefix: removes escort products from the product manager lists so they are
    /// not written into the save data.
    ///
    /// GetSaveString postfix: adds the escort definitions back to ProductManager.DiscoveredProducts
    /// and re-applies the listed state of listed escorts, so pricing and listings stay intact in memory.
    /// </summary>
    [HarmonyPatch(typeof(ProductManager), nameof(ProductManager.GetSaveString))]
    internal static class Patch_ProductManager_GetSaveString
    {
        private static bool _logged;

        [HarmonyPrefix]
        private static void Prefix()
        {
            try
            {
                EscortProductRegistry.PurgeFromProductManagerLists();
            }
            catch (Exception e)
            {
                // This flag is shared with the postfix, so only the first failure from either side
                // is ever logged.
                if (!_logged)
                {
                    _logged = true;
                    MelonLogger.Warning("[bigpimpin] GetSaveString prefix purge failed: " + e.Message);
                }
            }
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // Saving must leave memory unchanged: the prefix strips escorts before
                // serialization, and this restores them afterwards. Without it, escorts would
                // vanish from the discovered list after every save.
                foreach (var def in EscortProductRegistry.All.Values)
                {
                    if (def == null) continue;
                    // Separate try blocks let a failure on one step or definition leave the
                    // remaining steps and definitions running.
                    try
                    {
                        var discovered = ScheduleOne.Product.ProductManager.DiscoveredProducts;
                        // The Contains check avoids a duplicate entry when the prefix purge failed
                        // or never removed this definition.
                        if (discovered != null && !discovered.Contains(def))
                            discovered.Add(def);
                    }
                    catch { }
                    try
                    {
                        // Only escorts the registry still reports as listed are re-listed;
                        // unlisted ones stay unlisted.
                        if (EscortProductRegistry.IsListed(def))
                            EscortProductRegistry.SetListed(def, true);
                    }
                    catch { }
                }
                // Tiers still gated leave the discovered list again.
                EscortProductRegistry.ReapplyVisibility();
            }
            catch (Exception e)
            {
                if (!_logged)
                {
                    _logged = true;
                    MelonLogger.Warning("[bigpimpin] GetSaveString postfix re-attach failed: " + e.Message);
                }
            }
        }
    }
}
