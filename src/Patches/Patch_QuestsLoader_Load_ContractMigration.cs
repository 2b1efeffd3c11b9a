/*
 * Rewrites the save's Quests.json before QuestsLoader.Load reads it, removing every contract whose
 * product list has a ProductID starting with the escort prefix. The file is left alone unless its
 * raw text contains the prefix. Only then is it parsed with Json.NET. Contracts are filtered from
 * the end, and the result is written to a temporary file that replaces the original. Every failure
 * is logged as a warning, and the load goes on with whatever file is on disk.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HarmonyLib;
using MelonLoader;
using ScheduleOne.Persistence.Loaders;

namespace bigpimpin.Patches
{
    /// <summary>
    /// Remove stale escort-contract receipts from Quests.json before
    /// QuestsLoader.Load reads it.
    /// </summary>
    [HarmonyPatch(typeof(QuestsLoader), "Load")]
    internal static class Patch_QuestsLoader_Load_ContractMigration
    {
        /// <summary>
        /// The quick text check matches this prefix case-sensitively, while the per-entry check
        /// ignores case.
        /// </summary>
        private const string LegacyProductPrefix = "bp_escort_";

        /// <summary>
        /// Harmony binds mainPath by name to Load's argument. Every exception is caught, so the
        /// real load always proceeds.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(string mainPath)
        {
            try
            {
                SanitizeQuestsJson(mainPath);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[bigpimpin] contract receipts migration failed (fail-open): " + ex.Message);
            }
        }

        private static void SanitizeQuestsJson(string mainPath)
        {
            if (string.IsNullOrWhiteSpace(mainPath)) return;
            string path = Path.Combine(mainPath, "Quests.json");
            if (!File.Exists(path)) return;

            string jsonText = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(jsonText)) return;
            // This substring test avoids parsing saves that cannot contain an escort entry.
            if (jsonText.IndexOf(LegacyProductPrefix, StringComparison.Ordinal) < 0) return;

            JObject root;
            try
            {
                root = JObject.Parse(jsonText);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[bigpimpin] Quests.json parse failed: " + ex.Message);
                return;
            }

            // Only a top-level Contracts array is examined; any other shape leaves the file
            // untouched.
            JArray contracts = root["Contracts"] as JArray;
            if (contracts == null || contracts.Count == 0) return;

            int removed = 0;
            // Walks backwards so RemoveAt never shifts entries not yet checked: removing index 3
            // leaves indexes 0 to 2 in place.
            for (int i = contracts.Count - 1; i >= 0; i--)
            {
                if (ContractReferencesEscortProduct(contracts[i]))
                {
                    contracts.RemoveAt(i);
                    removed++;
                }
            }

            if (removed == 0) return;

            try
            {
                // Writes to a sibling temp file first and then swaps it in with File.Replace, so a
                // failed write leaves Quests.json as it was.
                string tempPath = path + ".bp_tmp";
                File.WriteAllText(tempPath, root.ToString(Formatting.Indented));
                if (File.Exists(path))
                {
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
                MelonLogger.Msg("[bigpimpin] stale escort contract receipts removed from Quests.json — " + removed + " entries.");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[bigpimpin] failed to write sanitized Quests.json: " + ex.Message);
            }
        }

        private static bool ContractReferencesEscortProduct(JToken contract)
        {
            try
            {
                JToken productList = (contract == null) ? null : contract["ProductList"];
                JArray entries = (productList == null) ? null : productList["entries"] as JArray;
                if (entries == null || entries.Count == 0) return false;

                for (int i = 0; i < entries.Count; i++)
                {
                    // Expected shape is ProductList.entries[].ProductID. A missing ProductID casts
                    // to null and is skipped.
                    string productId = (string)entries[i]?["ProductID"];
                    if (string.IsNullOrEmpty(productId)) continue;
                    if (productId.StartsWith(LegacyProductPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }
            // A contract with an unexpected shape counts as not referencing an escort product, so
            // it is kept.
            return false;
        }
    }
}
