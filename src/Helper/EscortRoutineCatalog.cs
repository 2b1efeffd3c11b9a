/*
 * Holds a fixed table of vanilla routine types and answers lookups and filtered listings over it.
 * The entry array is built once during static initialisation, and a case-insensitive key
 * dictionary is built from that same array right after it. Get goes through the dictionary;
 * ByCategory and both ForTier overloads walk the array lazily and return entries in table order.
 * Each entry's tier list points at one of the preset arrays declared above the table, or at an
 * empty array for disabled entries, and IsSuitableFor compares tiers against that list. Nothing in
 * this class changes the table after it is built.
 */
using System;
using System.Collections.Generic;
using ScheduleOne.AvatarFramework;
using ScheduleOne.AvatarFramework.Animation;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.Behaviour;
using ScheduleOne.NPCs.Schedules;
using bigpimpin.Brothel;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Catalog of vanilla ScheduleOne Behaviour / ScheduleEvent / ActionTrigger /
    /// discrete-action / avatar-animation types, with per-tier suitability and
    /// UI notes.
    /// </summary>
    public static class EscortRoutineCatalog
    {
        /// <summary>Category of a catalog entry. Drives UI grouping.</summary>
        public enum RoutineCategory
        {
            /// <summary>
            /// The members take the values 0 to 4 in declaration order. Nothing here depends on
            /// those numbers; ByCategory and ForTier only compare them for equality.
            /// </summary>
            Behaviour,
            /// <summary>
            /// The table files both NPCEvent_ types (keys with a "schedule." prefix) and NPCSignal_
            /// types (keys with a "signal." prefix) under this one category.
            /// </summary>
            ScheduleEvent,
            /// <summary>
            /// Entries in this category name types under NPCActions and use keys with an "action."
            /// prefix. The table has four of them, and two of those have an empty tier list.
            /// </summary>
            ActionTrigger,
            /// <summary>
            /// Covers the five "discrete." entries. For Street, only smoke_cigarette and hold_item
            /// are suitable; smoke_cigarette uses the StreetMadam preset, like
            /// behaviour.smoke_break.
            /// </summary>
            DiscreteAction,
            AvatarAnimation,
        }

        /// <summary>Catalog record for one vanilla routine type.</summary>
        public sealed class RoutineEntry
        {
            /// <summary>Stable internal key (lowercase, dot-separated by category).</summary>
            public string    Key             { get; }
            /// <summary>Fully-qualified CLR type name.</summary>
            public string    TypeName        { get; }
            /// <summary>Human-readable name shown in the UI.</summary>
            public string    DisplayName     { get; }
            /// <summary>Library grouping for the UI.</summary>
            public RoutineCategory Category  { get; }
            /// <summary>Tiers this routine fits; empty = disabled, offered to no tier.</summary>
            public IReadOnlyList<EscortTier> SuitableTiers { get; }
            /// <summary>Free-form lore / lifecycle note for the UI hover-tooltip.</summary>
            public string    Notes           { get; }

            /// <summary>
            /// The constructor is internal, and every property is get-only, so an entry's
            /// references are fixed once it is built. The tier array it points at is not copied,
            /// though, so writing into a shared preset would still change what IsSuitableFor
            /// returns.
            /// </summary>
            internal RoutineEntry(string key, string typeName, string displayName,
                                  RoutineCategory category, EscortTier[] suitableTiers, string notes)
            {
                // The key is stored with the casing it was given. Lookups through _byKey ignore
                // case, but Key itself returns the original spelling.
                Key            = key;
                // This is only a string. Nothing in this class turns it into a Type, so a misspelt
                // name is not caught here.
                TypeName       = typeName;
                // Unlike Notes, a null display name is not replaced and stays null.
                DisplayName    = displayName;
                // Category is the only field that ByCategory and the two-argument ForTier compare
                // against.
                Category       = category;
                // Null becomes empty, and IsSuitableFor treats an empty list as fitting no tier.
                // The array is stored as given, not copied.
                SuitableTiers  = suitableTiers ?? Array.Empty<EscortTier>();
                // Null notes become an empty string, so a tooltip reader never gets null from
                // Notes.
                Notes          = notes ?? string.Empty;
            }

            /// <summary>True when this routine lists the tier (generic ones list all four).</summary>
            public bool IsSuitableFor(EscortTier tier)
                => System.Linq.Enumerable.Contains(SuitableTiers, tier);
        }

        // Generic shorthand: assign to "all four tiers".
        private static readonly EscortTier[] All = { EscortTier.Street, EscortTier.Madam, EscortTier.Executive, EscortTier.Presidential };
        /// <summary>
        /// These presets are shared by reference by every entry that uses them, because the
        /// constructor does not copy them; writing into one changes all those entries. They must
        /// stay above _entries because static initialisers run in text order. A preset that is
        /// still null when the table is built turns into an empty list, which means no tier.
        /// </summary>
        private static readonly EscortTier[] StreetOnly = { EscortTier.Street };
        /// <summary>
        /// Used by behaviour.smoke_break and discrete.smoke_cigarette. These are the only two
        /// entries that fit Street and Madam but neither of the top tiers.
        /// </summary>
        private static readonly EscortTier[] StreetMadam = { EscortTier.Street, EscortTier.Madam };
        /// <summary>
        /// Lists the two top tiers in the same order they appear in All.
        /// </summary>
        private static readonly EscortTier[] ExecPres = { EscortTier.Executive, EscortTier.Presidential };
        /// <summary>
        /// Used by five entries: stay_in_building, use_atm, set_can_use_umbrella, drink_item and
        /// use_umbrella. This is why Madam gets five more routines than Street, and why Executive
        /// and Presidential end up with the same set.
        /// </summary>
        private static readonly EscortTier[] MadamExecPres = { EscortTier.Madam, EscortTier.Executive, EscortTier.Presidential };

        // -----------------------------------------------------------------
        // Catalog data. Single shared array; UI iterates All_Entries, lookups
        // go through Get. Order is irrelevant -- UI groups by Category.
        // -----------------------------------------------------------------
        private static readonly RoutineEntry[] _entries = new RoutineEntry[]
        {
            // ============================= BEHAVIOURS ============================
            new RoutineEntry(
                key:         "behaviour.idle",
                typeName:    "ScheduleOne.NPCs.Behaviour.IdleBehaviour",
                displayName: "Idle",
                category:    RoutineCategory.Behaviour,
                suitableTiers: All,
                notes:       "Safe baseline. Standing idle ohne Bewegung. Funktioniert auch ohne NavMesh."),

            new RoutineEntry(
                key:         "behaviour.stationary",
                typeName:    "ScheduleOne.NPCs.Behaviour.StationaryBehaviour",
                displayName: "Stationary",
                category:    RoutineCategory.Behaviour,
                suitableTiers: All,
                notes:       "Wie Idle, haelt den NPC explizit am Spot. Showroom-Default."),

            new RoutineEntry(
                key:         "behaviour.smoke_break",
                typeName:    "ScheduleOne.NPCs.Behaviour.SmokeBreakBehaviour",
                displayName: "Smoke Break",
                category:    RoutineCategory.Behaviour,
                suitableTiers: StreetMadam,
                notes:       "Triggert SmokeCigarette (siehe discrete.smoke_cigarette). Pflicht: EscortSmokingBootstrap.TryWireSlot(npc) VOR Begin() — ohne Donor-Wiring bleibt _cigarette null."),

            new RoutineEntry(
                key:         "behaviour.cowering",
                typeName:    "ScheduleOne.NPCs.Behaviour.CoweringBehaviour",
                displayName: "Cowering",
                category:    RoutineCategory.Behaviour,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "DEAKTIVIERT (User-Entscheidung): passt nicht zum Showroom-Auftritt. Bleibt im Katalog dokumentiert."),

            new RoutineEntry(
                key:         "behaviour.flee",
                typeName:    "ScheduleOne.NPCs.Behaviour.FleeBehaviour",
                displayName: "Flee",
                category:    RoutineCategory.Behaviour,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "DEAKTIVIERT (User-Entscheidung): Combat-Lore, passt nicht. Braucht zudem NavMesh + valides Flee-Target."),

            new RoutineEntry(
                key:         "behaviour.face_target",
                typeName:    "ScheduleOne.NPCs.Behaviour.FaceTargetBehaviour",
                displayName: "Face Target",
                category:    RoutineCategory.Behaviour,
                suitableTiers: All,
                notes:       "Dreht den NPC zu einem Transform. Ideal um Showroom-Slots zum naechsten Spieler/Customer zu orientieren."),

            new RoutineEntry(
                key:         "behaviour.generic_dialogue",
                typeName:    "ScheduleOne.NPCs.Behaviour.GenericDialogueBehaviour",
                displayName: "Generic Dialogue",
                category:    RoutineCategory.Behaviour,
                suitableTiers: All,
                notes:       "Dialog-Bubble + simple Idle-Pose. Geeignet fuer Greeting/Pitch."),

            new RoutineEntry(
                key:         "behaviour.heavy_flinch",
                typeName:    "ScheduleOne.NPCs.Behaviour.HeavyFlinchBehaviour",
                displayName: "Heavy Flinch",
                category:    RoutineCategory.Behaviour,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "DEAKTIVIERT (User-Entscheidung): Combat-Lore, passt nicht."),

            new RoutineEntry(
                key:         "behaviour.foot_patrol",
                typeName:    "ScheduleOne.NPCs.Behaviour.FootPatrolBehaviour",
                displayName: "Foot Patrol",
                category:    RoutineCategory.Behaviour,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "DEAKTIVIERT (User-Entscheidung): Outside-Idle ist Pose-Rotation am Slot-Spot, kein Patrouillen-Walk. Slot bleibt stationaer."),

            // =============================== SCHEDULE EVENTS =====================
            new RoutineEntry(
                key:         "schedule.location_action",
                typeName:    "ScheduleOne.NPCs.Schedules.NPCEvent_LocationBasedAction",
                displayName: "Location-Based Action",
                category:    RoutineCategory.ScheduleEvent,
                suitableTiers: All,
                notes:       "Generischer Slot: gehe zu Location X, fuehre eine Action aus. Basis fuer eigene Tageslaeufe (Bar, Lounge, Sidewalk)."),

            new RoutineEntry(
                key:         "schedule.location_dialogue",
                typeName:    "ScheduleOne.NPCs.Schedules.NPCEvent_LocationDialogue",
                displayName: "Location Dialogue",
                category:    RoutineCategory.ScheduleEvent,
                suitableTiers: All,
                notes:       "Wie LocationBasedAction + Dialog-Pop. Gut fuer Madam/Exec, die regelmaessig am Tresen quatschen sollen."),

            new RoutineEntry(
                key:         "schedule.sit",
                typeName:    "ScheduleOne.NPCs.Schedules.NPCEvent_Sit",
                displayName: "Sit",
                category:    RoutineCategory.ScheduleEvent,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "DEAKTIVIERT (User-Entscheidung): keine AvatarSeat in der Spielwelt an Slot-Positionen vorhanden — Sit-Anim ohne Sitzmoebel sieht broken aus."),

            new RoutineEntry(
                key:         "schedule.conversate",
                typeName:    "ScheduleOne.NPCs.Schedules.NPCEvent_Conversate",
                displayName: "Conversate",
                category:    RoutineCategory.ScheduleEvent,
                suitableTiers: All,
                notes:       "Smalltalk-Loop mit ConversationLocation. Mehr Lore-Garnitur als Mechanik."),

            new RoutineEntry(
                key:         "schedule.stay_in_building",
                typeName:    "ScheduleOne.NPCs.Schedules.NPCEvent_StayInBuilding",
                displayName: "Stay In Building",
                category:    RoutineCategory.ScheduleEvent,
                suitableTiers: MadamExecPres,
                notes:       "Verankert den NPC in einem Gebaeude-Volume. Gut fuer Suites/Penthouse-Tagesablauf der Exec/Pres-Tiers."),

            new RoutineEntry(
                key:         "schedule.cartel_goon_exit",
                typeName:    "ScheduleOne.NPCs.Schedules.NPCEvent_CartelGoonExit",
                displayName: "Cartel Goon Exit",
                category:    RoutineCategory.ScheduleEvent,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "Cartel-spezifischer Exit-Trigger. Fuer Escorts inhaltlich unpassend, hier nur zur Vollstaendigkeit gelistet."),

            new RoutineEntry(
                key:         "signal.walk_to_location",
                typeName:    "ScheduleOne.NPCs.Schedules.NPCSignal_WalkToLocation",
                displayName: "Walk To Location",
                category:    RoutineCategory.ScheduleEvent,
                suitableTiers: All,
                notes:       "Reines Pathing-Signal. Braucht NavMesh + valides Ziel; bekannt fuer NRE-Storms bei hidden-pos Slots (siehe EscortSlotBase.DisableAIOnSetup-Historie)."),

            new RoutineEntry(
                key:         "signal.use_atm",
                typeName:    "ScheduleOne.NPCs.Schedules.NPCSignal_UseATM",
                displayName: "Use ATM",
                category:    RoutineCategory.ScheduleEvent,
                suitableTiers: MadamExecPres,
                notes:       "Geld-abheben-Anim. Lore: Madam/Exec/Pres heben Cash ab."),

            new RoutineEntry(
                key:         "signal.use_vending_machine",
                typeName:    "ScheduleOne.NPCs.Schedules.NPCSignal_UseVendingMachine",
                displayName: "Use Vending Machine",
                category:    RoutineCategory.ScheduleEvent,
                suitableTiers: StreetOnly,
                notes:       "Street-flavour: schnell was am Automaten ziehen."),

            new RoutineEntry(
                key:         "signal.drive_to_carpark",
                typeName:    "ScheduleOne.NPCs.Schedules.NPCSignal_DriveToCarPark",
                displayName: "Drive To Carpark",
                category:    RoutineCategory.ScheduleEvent,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "DEAKTIVIERT (User-Entscheidung, vorerst): zu krass fuer den normalen Tagesablauf. Idee fuer spaeter: Presidential bekommt ein Auto fuer den Weg zum Kunden — eigene Baustelle."),

            new RoutineEntry(
                key:         "signal.wait_for_delivery",
                typeName:    "ScheduleOne.NPCs.Schedules.NPCSignal_WaitForDelivery",
                displayName: "Wait For Delivery",
                category:    RoutineCategory.ScheduleEvent,
                suitableTiers: All,
                notes:       "Wartet auf Dealer-Delivery-Pfad. Direkt nutzbar fuer Coke-Restock-Lore (EscortStockManager-Refill)."),

            // ============================== ACTION TRIGGERS ======================
            new RoutineEntry(
                key:         "action.cower",
                typeName:    "ScheduleOne.NPCs.Actions.NPCActions.Cower",
                displayName: "Cower (one-shot)",
                category:    RoutineCategory.ActionTrigger,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "DEAKTIVIERT (User-Entscheidung): passt nicht zum Showroom-Auftritt."),

            new RoutineEntry(
                key:         "action.face_player",
                typeName:    "ScheduleOne.NPCs.Actions.NPCActions.FacePlayer",
                displayName: "Face Player",
                category:    RoutineCategory.ActionTrigger,
                suitableTiers: All,
                notes:       "Sofortiges Ausrichten auf einen Player. Ideal fuer Walk-Up-Begruessung am Showroom."),

            new RoutineEntry(
                key:         "action.call_police",
                typeName:    "ScheduleOne.NPCs.Actions.NPCActions.CallPolice",
                displayName: "Call Police",
                category:    RoutineCategory.ActionTrigger,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "Lore-incompatible — Escorts rufen keine Polizei. Nur zur Vollstaendigkeit gelistet."),

            new RoutineEntry(
                key:         "action.set_can_use_umbrella",
                typeName:    "ScheduleOne.NPCs.Actions.NPCActions.SetCanUseUmbrella",
                displayName: "Set Can Use Umbrella",
                category:    RoutineCategory.ActionTrigger,
                suitableTiers: MadamExecPres,
                notes:       "Toggle ob bei Regen automatisch UseUmbrella getriggert wird."),

            // =============================== DISCRETE ACTIONS ====================
            new RoutineEntry(
                key:         "discrete.smoke_cigarette",
                typeName:    "ScheduleOne.NPCs.Other.SmokeCigarette",
                displayName: "Smoke Cigarette",
                category:    RoutineCategory.DiscreteAction,
                suitableTiers: StreetMadam,
                notes:       "Begin()/End()-Lifecycle. PFLICHT: EscortSmokingBootstrap.TryWireSlot(npc) unmittelbar VOR Begin() — vanilla Awake() ueberschreibt _npc und nullt _cigarette."),

            new RoutineEntry(
                key:         "discrete.drink_item",
                typeName:    "ScheduleOne.NPCs.Other.DrinkItem",
                displayName: "Drink Item",
                category:    RoutineCategory.DiscreteAction,
                suitableTiers: MadamExecPres,
                notes:       "Trink-Anim mit Equippable in Hand. Gut fuer Cocktail-Lore an der Bar (Madam/Exec/Pres)."),

            new RoutineEntry(
                key:         "discrete.hold_item",
                typeName:    "ScheduleOne.NPCs.Other.HoldItem",
                displayName: "Hold Item",
                category:    RoutineCategory.DiscreteAction,
                suitableTiers: All,
                notes:       "Generisches Equippable in Hand (Phone, Clutch, Glas). Basis fuer beliebige Prop-Posen."),

            new RoutineEntry(
                key:         "discrete.use_umbrella",
                typeName:    "ScheduleOne.NPCs.Other.UseUmbrella",
                displayName: "Use Umbrella",
                category:    RoutineCategory.DiscreteAction,
                suitableTiers: MadamExecPres,
                notes:       "Wird von NPCActions automatisch bei Regen + SetCanUseUmbrella=true gespawnt. Lore: hoehere Tiers schuetzen die Frisur."),

            new RoutineEntry(
                key:         "discrete.spray_paint",
                typeName:    "ScheduleOne.NPCs.Other.SprayPaint",
                displayName: "Spray Paint",
                category:    RoutineCategory.DiscreteAction,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "DEAKTIVIERT: Graffiti-Anim, inhaltlich nicht passend."),

            // ============================= AVATAR ANIMATION ======================
            new RoutineEntry(
                key:         "avatar.seat",
                typeName:    "ScheduleOne.AvatarFramework.Animation.AvatarSeat",
                displayName: "Avatar Seat",
                category:    RoutineCategory.AvatarAnimation,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "DEAKTIVIERT (Folge von schedule.sit): keine Sitzmoebel an Slot-Pos."),

            new RoutineEntry(
                key:         "avatar.seat_set",
                typeName:    "ScheduleOne.AvatarFramework.Animation.AvatarSeatSet",
                displayName: "Avatar Seat Set",
                category:    RoutineCategory.AvatarAnimation,
                suitableTiers: Array.Empty<EscortTier>(),
                notes:       "DEAKTIVIERT (Folge von schedule.sit): keine Sitzmoebel an Slot-Pos."),

            new RoutineEntry(
                key:         "avatar.look_controller",
                typeName:    "ScheduleOne.AvatarFramework.Animation.AvatarLookController",
                displayName: "Avatar Look Controller",
                category:    RoutineCategory.AvatarAnimation,
                suitableTiers: All,
                notes:       "Augen-/Kopf-Look-At. Sanftere Variante zu FaceTargetBehaviour, rotiert nicht den ganzen Body."),

            new RoutineEntry(
                key:         "avatar.ik_controller",
                typeName:    "ScheduleOne.AvatarFramework.Animation.AvatarIKController",
                displayName: "Avatar IK Controller",
                category:    RoutineCategory.AvatarAnimation,
                suitableTiers: All,
                notes:       "IK-Targets fuer Haende/Fuesse. Wird von Discrete-Actions zur Hand-Bone-Bindung verwendet (z.B. Cigarette an Mund)."),

            new RoutineEntry(
                key:         "avatar.emotion_manager",
                typeName:    "ScheduleOne.AvatarFramework.Emotions.AvatarEmotionManager",
                displayName: "Avatar Emotion Manager",
                category:    RoutineCategory.AvatarAnimation,
                suitableTiers: All,
                notes:       "Setzt Gesichts-Emotion-Preset (Smile, Smirk, Neutral ...). Pro Tier sinnvoller Default: Street=Smirk, Madam=Smile, Exec=Confident, Pres=Neutral/Cold."),
        };

        /// <summary>
        /// This must be declared after _entries: static initialisers run in text order, and
        /// ToDictionary on a still-null array would throw. ToDictionary also throws on duplicate
        /// keys, and with OrdinalIgnoreCase, keys that differ only in case count as duplicates.
        /// Such a throw during static initialisation surfaces as a TypeInitializationException the
        /// first time the class is used. Lookups then succeed for "Behaviour.Idle" as well as
        /// "behaviour.idle".
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, RoutineEntry> _byKey =
            System.Linq.Enumerable.ToDictionary(_entries, e => e.Key, System.StringComparer.OrdinalIgnoreCase);

        // ---- Public API ---------------------------------------------
        public static IReadOnlyList<RoutineEntry> All_Entries     => _entries;
        /// <summary>
        /// Null, empty or whitespace keys return null before the dictionary is touched, which also
        /// avoids the exception TryGetValue throws on a null key. An unknown key also returns null.
        /// Surrounding whitespace is not trimmed, so " behaviour.idle" finds nothing. All_Entries
        /// hands out the table itself, in declaration order.
        /// </summary>
        public static RoutineEntry                Get(string key) => string.IsNullOrWhiteSpace(key) ? null : (_byKey.TryGetValue(key, out var e) ? e : null);

        /// <summary>
        /// Filters on category alone, so disabled entries with an empty tier list are included. For
        /// example, ActionTrigger yields cower, face_player, call_police and set_can_use_umbrella,
        /// in that order.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<RoutineEntry> ByCategory(RoutineCategory category)
        {
            // This is an iterator, so the scan runs only when the result is enumerated, and again
            // on every fresh enumeration. The array never changes, so repeated runs give the same
            // sequence.
            for (int i = 0; i < _entries.Length; i++) if (_entries[i].Category == category) yield return _entries[i];
        }

        /// <summary>
        /// Deferred, in table order. Entries whose tier list is empty (disabled) are never returned.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<RoutineEntry> ForTier(EscortTier tier)
        {
            // Each entry is tested with IsSuitableFor, which is a linear Contains over at most
            // four tiers. Traced against the table: Street yields 17 entries (14 on All, 2 on
            // StreetMadam, 1 on StreetOnly), Madam yields 21 (14 + 2 + 5 on MadamExecPres), and
            // Executive and Presidential yield 19 each. The 12 entries with empty lists never
            // appear.
            for (int i = 0; i < _entries.Length; i++) if (_entries[i].IsSuitableFor(tier)) yield return _entries[i];
        }

        /// <summary>
        /// Applies both filters together. Street with DiscreteAction yields smoke_cigarette and
        /// hold_item; Madam with DiscreteAction yields smoke_cigarette, drink_item, hold_item and
        /// use_umbrella.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<RoutineEntry> ForTier(EscortTier tier, RoutineCategory category)
        {
            // Like the other queries, this walks the whole array in declaration order, so results
            // keep table order within the category.
            for (int i = 0; i < _entries.Length; i++)
            {
                // The entry is held in a local, so the same element is both tested and yielded.
                var e = _entries[i];
                // Category is checked first, so the Contains scan in IsSuitableFor runs only for
                // entries already in the requested category.
                if (e.Category == category && e.IsSuitableFor(tier)) yield return e;
            }
        }
    }
}
