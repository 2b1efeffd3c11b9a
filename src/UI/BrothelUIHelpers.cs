/*
 * Builds display strings and lists for the brothel UI from BrothelLocation, BrothelManager and
 * EscortManager data. Each method catches exceptions, logs them as debug warnings and returns a
 * fallback, so a failed lookup never reaches the UI caller. The fallback is the name, an empty
 * list or 0. A null location or escort is caught before the try block and gets its own placeholder
 * text.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using ScheduleOne.DevUtilities;
using UnityEngine;

namespace bigpimpin.UI
{
    /// <summary>
    /// Helper for BrothelLocation UI integration.
    /// Contains NO Harmony patches - safe for game initialization.
    /// </summary>
    public static class BrothelUIHelpers
    {
        /// <summary>
        /// Gibt anzeige-Text für Brothel zurück
        /// </summary>
        public static string GetBrothelDisplayText(BrothelLocation location)
        {
            if (location == null)
                return "Invalid Brothel";
            
            try
            {
                // All three lookups run inside the try, so a failure in any of them returns only
                // the location name.
                int assignedCount = location.GetAssignedCount();
                int capacity = location.Capacity;
                float income = location.CalculateIncome();
                
                // Produces three lines: the name, the assigned count over capacity, and the income
                // rounded to whole dollars. For example, 2 of 4 escorts with 14.6 income shows
                // "Escorts: 2/4" and "Income: $15/min".
                return $"{location.Name}\n" +
                       $"Escorts: {assignedCount}/{capacity}\n" +
                       $"Income: ${Mathf.RoundToInt(income)}/min";
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn($"[bigpimpin] GetBrothelDisplayText failed: {ex.Message}");
                // Falls back to "Unknown" when the location has no name.
                return location.Name ?? "Unknown";
            }
        }

        /// <summary>
        /// Gibt verfügbare Escorts als string-Liste zurück
        /// </summary>
        public static List<string> GetAvailableEscortNames()
        {
            var result = new List<string>();
            try
            {
                foreach (var escort in EscortManager.UnassignedEscorts)
                {
                    // Null entries are skipped. Each remaining escort is shown as "Name
                    // (TierDisplayName)".
                    if (escort == null) continue;
                    result.Add($"{escort.Name} ({EscortTierHelper.GetDisplayName(escort.Tier)})");
                }
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn($"[bigpimpin] GetAvailableEscortNames failed: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Gibt Namen der Escorts in Brothel zurück
        /// </summary>
        public static List<string> GetAssignedEscortNames(BrothelLocation location)
        {
            var result = new List<string>();
            if (location == null)
                return result;
            try
            {
                foreach (string escortId in location.AssignedEscortIds)
                {
                    // Ids with no matching escort are skipped silently, so the list can be shorter
                    // than AssignedEscortIds.
                    var escort = EscortManager.GetEscortById(escortId);
                    if (escort == null) continue;
                    result.Add($"{escort.Name} ({EscortTierHelper.GetDisplayName(escort.Tier)})");
                }
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn($"[bigpimpin] GetAssignedEscortNames failed: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Gibt Gesamteinkommen für Anzeige zurück
        /// </summary>
        public static float GetTotalIncomeDisplay()
        {
            try
            {
                return BrothelManager.GetTotalIncomePerHour();
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn($"[bigpimpin] GetTotalIncomeDisplay failed: {ex.Message}");
                // Any exception yields 0, so the display shows no income rather than failing.
                return 0;
            }
        }

        /// <summary>
        /// Formatiert Währung
        /// </summary>
        public static string FormatCurrency(float amount)
        {
            // Rounds to the nearest whole dollar with no separators. Mathf.RoundToInt rounds
            // halves to even, so 1234.5 becomes "$1234".
            return $"${Mathf.RoundToInt(amount)}";
        }

        /// <summary>
        /// Gibt Status-Text für einen Escort zurück
        /// </summary>
        public static string GetEscortStatusText(EscortInstance escort)
        {
            if (escort == null)
                return "Invalid Escort";
            
            try
            {
                // An unassigned escort reads as Available, whatever AssignedBrothelId holds.
                if (!escort.Assigned)
                    return $"{escort.Name} - Available";
                
                var brothel = BrothelManager.GetLocationById(escort.AssignedBrothelId);
                // An escort marked as assigned whose brothel id resolves to no location shows
                // "Assigned (Unknown)".
                if (brothel == null)
                    return $"{escort.Name} - Assigned (Unknown)";
                return $"{escort.Name} - Assigned to {brothel.Name}";
            }
            catch (Exception ex)
            {
                BPLog.DebugWarn($"[bigpimpin] GetEscortStatusText failed: {ex.Message}");
                // Falls back to a fixed label when the escort has no name.
                return escort.Name ?? "Unknown Escort";
            }
        }
    }
}
