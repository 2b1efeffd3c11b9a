/*
 * Chooses and applies hair style, hair colour, footwear and outfit layers to an escort's
 * NPCAppearance according to its tier. ApplyForEscort sends showroom escorts to
 * ApplyShowroomFixed, which reads a location from the escort id and looks up hair in a
 * per-location table. All other escorts go to ApplyByTier, which starts from a seed taken from the
 * id hash. ApplyForSlotInitial and Apply lead into the same two paths. Both paths set hair first,
 * then flats, then the tier's body and accessory layers, and they share only the read-only
 * palettes and tables.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Helper;
using S1API.Entities;
using S1API.Entities.Appearances.AccessoryFields;
using S1API.Entities.Appearances.BodyLayerFields;
using S1API.Entities.Appearances.CustomizationFields;
using UnityEngine;
namespace bigpimpin.NPC
{
    /// <summary>
    /// Curated outfit & hair presets for the 4 brothel escort tiers.
    /// Showroom escorts use the fixed per-location mapping table below (no hash);
    /// other escorts pick from the tier branch seeded by their id hash.
    /// </summary>
    internal static class EscortAppearancePalette
    {
        /// <summary>
        /// Returns the style at the tier's position in the location's array: Street 0, Madam 1,
        /// Executive 2, Presidential 3, and any other tier 0. An empty or unknown location, or a
        /// null row, falls back to the MidnightSuites row, so that key must stay in the table.
        /// </summary>
        private static string GetShowroomHair(string locationId, EscortTier tier)
        {
            string[] arr = null;
            if (string.IsNullOrEmpty(locationId) || !ShowroomHairByLocation.TryGetValue(locationId, out arr) || arr == null)
            {
                arr = ShowroomHairByLocation["MidnightSuites"];
            }
            int tierIdx;
            switch (tier)
            {
                case EscortTier.Street: tierIdx = 0; break;
                case EscortTier.Madam: tierIdx = 1; break;
                case EscortTier.Executive: tierIdx = 2; break;
                case EscortTier.Presidential: tierIdx = 3; break;
                default: tierIdx = 0; break;
            }
            // If a location row has fewer than four entries, any tier past its end gets the row's
            // first style.
            if (tierIdx < 0 || tierIdx >= arr.Length) tierIdx = 0;
            return arr[tierIdx];
        }
        /// <summary>
        /// Returns the text between the first and second colons of the id, or up to the end if
        /// there is no second colon. For example "a:MidnightSuites:2" gives "MidnightSuites" and
        /// "a:b" gives "b". A null or empty id, or one with no colon, gives an empty string, which
        /// GetShowroomHair treats as the fallback location.
        /// </summary>
        private static string ExtractLocationId(string escortId)
        {
            if (string.IsNullOrEmpty(escortId)) return string.Empty;
            var first = escortId.IndexOf(':');
            if (first < 0) return string.Empty;
            var second = escortId.IndexOf(':', first + 1);
            return second < 0 ? escortId.Substring(first + 1) : escortId.Substring(first + 1, second - first - 1);
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into a Unity colour with full alpha and ignores bits above
        /// the low 24. For example 0x550000 gives red 85/255 ≈ 0.33 and zero green and blue.
        /// </summary>
        private static Color HexToColor(int rgb)
        {
            var r = (byte)((rgb >> 16) & 0xFF);
            var g = (byte)((rgb >> 8) & 0xFF);
            var b = (byte)(rgb & 0xFF);
            return new Color(r / 255f, g / 255f, b / 255f);
        }

        /// <summary>
        /// Static fields initialise in textual order, so these colours must stay declared above
        /// HairColors, which reads them.
        /// </summary>
        public static readonly Color HairDarkRed = HexToColor(0x550000);
        public static readonly Color HairDarkPurple = HexToColor(0x36003C);
        public static readonly Color HairGinger = HexToColor(0xBE6834);
        public static readonly Color HairLightBlue = HexToColor(0xD7FFFF);
        public static readonly Color OutfitWhite = new Color(0.95f, 0.95f, 0.95f);
        public static readonly Color OutfitBlack = new Color(0.05f, 0.05f, 0.06f);
        public static readonly Color OutfitDarkRed = HexToColor(0x550000);
        public static readonly Color SkinTone = new Color(0.85f, 0.72f, 0.62f);
        /// <summary>
        /// ApplyByTier indexes this array and HairColors with the same tier positions 0 to 3, so
        /// both need at least four entries in matching order.
        /// </summary>
        public static readonly string[] Hairstyles = {
            "Avatar/Hair/midfringe/MidFringe",
            "Avatar/Hair/sidepartbob/SidePartBob",
            "Avatar/Hair/fringeponytail/FringePonyTail",
            "Avatar/Hair/highbun/HighBun",
        };
        public static readonly Color[] HairColors = { HairDarkRed, HairDarkPurple, HairGinger, HairLightBlue };
        /// <summary>
        /// Keys compare case-insensitively, and each value lists styles by tier position with
        /// Street first.
        /// </summary>
        private static readonly Dictionary<string, string[]> ShowroomHairByLocation = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            {
                "MidnightSuites",
                new string[] {
                    "Avatar/Hair/midfringe/MidFringe",
                    "Avatar/Hair/sidepartbob/SidePartBob",
                    "Avatar/Hair/fringeponytail/FringePonyTail",
                    "Avatar/Hair/highbun/HighBun",
                }
            },
        };
        public enum OutfitBranch { BlazerBlackJeans, BlazerWhiteJeans, SkirtWhiteGloves, SkirtBlackGloves, SkirtDarkRedGloves }
        public static readonly OutfitBranch[] Outfits = {
            OutfitBranch.BlazerBlackJeans,
            OutfitBranch.BlazerWhiteJeans,
            OutfitBranch.SkirtWhiteGloves,
            OutfitBranch.SkirtBlackGloves,
            OutfitBranch.SkirtDarkRedGloves,
        };
        /// <summary>
        /// Re-apply the escort's appearance.
        /// Showroom uses the fixed mapping table; other escorts use the escort id hash.
        /// </summary>
        public static void ApplyForEscort(NPCAppearance appearance, EscortInstance escort)
        {
            // A null escort leaves the appearance untouched; a null appearance is checked inside
            // the two apply methods.
            if (escort == null)
                return;
            if (ShowroomEscorts.IsShowroom(escort))
            {
                var loc = ExtractLocationId(escort.Id);
                BPLog.Debug($"[bigpimpin] AppearancePalette: SHOWROOM loc={loc} tier={escort.Tier} id={escort.Id}");
                ApplyShowroomFixed(appearance, loc, escort.Tier);
            }
            else
            {
                // A null or empty id gives seed 0; any other id gives its string hash code.
                var seed = string.IsNullOrEmpty(escort.Id) ? 0 : escort.Id.GetHashCode();
                BPLog.Debug($"[bigpimpin] AppearancePalette: BYTIER tier={escort.Tier} id={escort.Id} seed={seed}");
                ApplyByTier(appearance, seed, escort.Tier);
            }
        }

        /// <summary>
        /// Fixed hair and outfit mapping for showroom escorts (no hash), per location and tier.
        /// </summary>
        private static void ApplyShowroomFixed(NPCAppearance appearance, string locationId, EscortTier tier)
        {
            if (appearance == null)
                return;
            // Hair color per tier (unchanged across locations).
            Color hairCol;
            // Hair colour depends only on tier, and any unrecognised tier gets the light blue used
            // for Presidential.
            switch (tier)
            {
                case EscortTier.Street: hairCol = HairDarkRed; break;
                case EscortTier.Madam: hairCol = HairDarkPurple; break;
                case EscortTier.Executive: hairCol = HairGinger; break;
                case EscortTier.Presidential: hairCol = HairLightBlue; break;
                default: hairCol = HairLightBlue; break;
            }
            // Hair style per (location, tier).
            var hair = GetShowroomHair(locationId, tier);
            appearance.Set<HairStyle>(hair);
            appearance.Set<HairColor>(hairCol);
            BPLog.Debug($"[bigpimpin] ShowroomFixed[{locationId}/{tier}] hair='{hair}' color=({hairCol.r:F2},{hairCol.g:F2},{hairCol.b:F2})");
            // FEET (Flats) -- every tier.
            appearance.WithAccessoryLayer<Feet>("Avatar/Accessories/Feet/Flats/Flats", OutfitBlack);
            // -------------------------------------------------------- outfit
            string outfitLabel;
            // Presidential and any unrecognised tier share the last branch, and each branch adds
            // its layers on top of the flats applied above.
            switch (tier)
            {
                case EscortTier.Street:
                    // BOTTOM: Body.Pants underwear. TOP: empty.
                    appearance.WithBodyLayer<Pants>("Avatar/Layers/Bottom/FemaleUnderwear", SkinTone);
                    outfitLabel = "Underwear+Flats";
                    break;
                case EscortTier.Madam:
                    appearance.WithBodyLayer<Pants>("Avatar/Layers/Bottom/FemaleUnderwear", SkinTone);
                    appearance.WithAccessoryLayer<Bottom>("Avatar/Accessories/Bottom/MediumSkirt/MediumSkirt", OutfitDarkRed);
                    appearance.WithBodyLayer<Accessories>("Avatar/Layers/Accessories/Gloves", OutfitDarkRed);
                    outfitLabel = "Underwear+Skirt(darkred)+Gloves(darkred)+Flats";
                    break;
                case EscortTier.Executive:
                    appearance.WithBodyLayer<Pants>("Avatar/Layers/Bottom/Jeans", OutfitBlack);
                    appearance.WithAccessoryLayer<Chest>("Avatar/Accessories/Chest/Blazer/Blazer", OutfitBlack);
                    outfitLabel = "Jeans(black)+Blazer(black)+Flats";
                    break;
                case EscortTier.Presidential:
                default:
                    appearance.WithBodyLayer<Pants>("Avatar/Layers/Bottom/Jeans", OutfitBlack);
                    appearance.WithAccessoryLayer<Chest>("Avatar/Accessories/Chest/Blazer/Blazer", OutfitWhite);
                    appearance.WithAccessoryLayer<Neck>("Avatar/Accessories/Neck/GoldChain/GoldChain", Color.white);
                    outfitLabel = "Jeans(black)+Blazer(white)+GoldChain+Flats";
                    break;
            }
            BPLog.Debug($"[bigpimpin] ShowroomFixed[{tier}] outfit={outfitLabel}");
        }

        /// <summary>
        /// Tier-stable hair + outfit picker for non-showroom escorts.
        /// </summary>
        public static void ApplyByTier(NPCAppearance appearance, int seed, EscortTier tier)
        {
            if (appearance == null)
                return;
            // The multiplication wraps on overflow in the default unchecked context. The low bits
            // choose the style and the bits from the fourth upward choose the colour. For example,
            // seed 1 gives hash 73856093, style index 73856093 % 4 = 1, and colour index (73856093
            // >> 4) % 4 = 4616005 % 4 = 1.
            const int multiplier = 73856093;
            var hash = seed * multiplier;
            int hairIdx = NonNeg(hash) % Hairstyles.Length;
            int colorIdx = NonNeg(hash >> 4) % HairColors.Length;
            // Each of the four named tiers overwrites both indices with its own position, so a
            // tier's look is the same whatever the seed. The hash-based picks remain only for a
            // tier value outside these cases.
            switch (tier)
            {
                case EscortTier.Street:
                    hairIdx = 0;
                    colorIdx = 0;
                    break;
                case EscortTier.Madam:
                    hairIdx = 1;
                    colorIdx = 1;
                    break;
                case EscortTier.Executive:
                    hairIdx = 2;
                    colorIdx = 2;
                    break;
                case EscortTier.Presidential:
                    hairIdx = 3;
                    colorIdx = 3;
                    break;
            }
            appearance.Set<HairStyle>(Hairstyles[hairIdx]);
            appearance.Set<HairColor>(HairColors[colorIdx]);
            appearance.WithAccessoryLayer<Feet>("Avatar/Accessories/Feet/Flats/Flats", OutfitBlack);
            // Presidential here gets a black blazer, where the showroom path uses white. An
            // unrecognised tier gets only hair and flats, since there is no default branch.
            switch (tier)
            {
                case EscortTier.Street:
                    appearance.WithBodyLayer<Pants>("Avatar/Layers/Bottom/FemaleUnderwear", SkinTone);
                    break;
                case EscortTier.Madam:
                    appearance.WithBodyLayer<Pants>("Avatar/Layers/Bottom/FemaleUnderwear", SkinTone);
                    appearance.WithAccessoryLayer<Bottom>("Avatar/Accessories/Bottom/MediumSkirt/MediumSkirt", OutfitDarkRed);
                    appearance.WithBodyLayer<Accessories>("Avatar/Layers/Accessories/Gloves", OutfitDarkRed);
                    break;
                case EscortTier.Executive:
                    appearance.WithBodyLayer<Pants>("Avatar/Layers/Bottom/Jeans", OutfitBlack);
                    appearance.WithAccessoryLayer<Chest>("Avatar/Accessories/Chest/Blazer/Blazer", OutfitBlack);
                    break;
                case EscortTier.Presidential:
                    appearance.WithBodyLayer<Pants>("Avatar/Layers/Bottom/Jeans", OutfitBlack);
                    appearance.WithAccessoryLayer<Chest>("Avatar/Accessories/Chest/Blazer/Blazer", OutfitBlack);
                    appearance.WithAccessoryLayer<Neck>("Avatar/Accessories/Neck/GoldChain/GoldChain", Color.white);
                    break;
            }
        }

        /// <summary>Legacy entry point; maps to Street tier branch.</summary>
        public static void Apply(NPCAppearance appearance, int seed)
        {
            // This always takes the Street branch, so the seed has no effect on the resulting
            // look.
            if (appearance == null)
                return;
            ApplyByTier(appearance, seed, EscortTier.Street);
        }

        /// <summary>
        /// Initial appearance for a slot: slots with a tier use the fixed mapping table;
        /// slots without one fall back to the seed-based Street branch.
        /// </summary>
        public static void ApplyForSlotInitial(NPCAppearance appearance, int seed, string locationId, EscortTier? tier)
        {
            if (appearance == null)
                return;
            // With a tier, the showroom table decides the look and the seed is ignored; without
            // one, the Street branch is used.
            if (tier.HasValue)
            {
                ApplyShowroomFixed(appearance, locationId, tier.Value);
            }
            else
                // No tier: fall back to seed-based hair.
                ApplyByTier(appearance, seed, EscortTier.Street);
        }

        /// <summary>
        /// Gives the absolute value, for example -7 becomes 7. int.MinValue maps to 0 because
        /// negating it overflows back to itself and would give a negative array index.
        /// </summary>
        private static int NonNeg(int v) => v == int.MinValue ? 0 : (v < 0 ? -v : v);
    }
}
