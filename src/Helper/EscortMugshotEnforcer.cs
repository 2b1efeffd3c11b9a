using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using ScheduleOne.NPCs;
using bigpimpin.Brothel;
using bigpimpin.NPC;

namespace bigpimpin.Helper
{
    /// <summary>
    /// Defensive watchdog: once per second (host only), reads each active Executive /
    /// Presidential escort's <see cref="ScheduleOne.NPCs.NPC.MugshotSprite"/> and compares
    /// against the sprite captured earlier. If they diverge (because the game reset the
    /// mugshot) the captured one is reassigned.
    /// </summary>
    internal static class EscortMugshotEnforcer
    {
        /// <summary>
        /// PollInterval paces each pin's checks. ScanInterval throttles how often Tick walks all
        /// slots.
        /// </summary>
        private const float PollInterval = 1f;
        private const float CaptureGraceSeconds = 5f;
        private static float _scanTimer = 0f;
        private const float ScanInterval = 1f;

        private static readonly Dictionary<string, PinnedMugshot> _pins =
            new Dictionary<string, PinnedMugshot>(StringComparer.Ordinal);

        private sealed class PinnedMugshot
        {
            public string SlotId;
            public EscortTier Tier;
            public Sprite Captured;
            public int CapturedInstanceId;
            public float NextPollAt;
        }

        public static void ResetForSceneReload()
        {
            // Pins hold sprites from the previous scene. Clearing them forces a fresh 5s capture
            // window, and the zeroed timer makes the next Update scan at once.
            _pins.Clear();
            _scanTimer = 0f;
        }

        public static void Update(float deltaTime)
        {
            // Only the host enforces mugshots.
            if (!NetworkHelper.IsHost) return;

            _scanTimer -= deltaTime;
            if (_scanTimer > 0f) return;
            _scanTimer = ScanInterval;

            try { Tick(); }
            catch (Exception ex) { BPLog.DebugWarn($"[bigpimpin] EscortMugshotEnforcer.Tick: {ex.Message}"); }
        }

        private static void Tick()
        {
            var slots = EscortNPCRegistry.AllSlots;
            if (slots == null) return;

            // Unscaled time, so the grace window and poll cadence ignore the game time scale.
            float now = Time.unscaledTime;

            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                if (slot == null) continue;

                // 1) Tier must already be set (i.e. Executive/Presidential).
                if (!slot.InitialTier.HasValue) continue;
                var tier = slot.InitialTier.Value;
                // Other tiers are never pinned.
                if (tier != EscortTier.Executive && tier != EscortTier.Presidential) continue;

                // 2) Live NPC must still exist.
                if (!slot.IsRegistered()) continue;
                ScheduleOne.NPCs.NPC npc = null;
                try { npc = NPCManager.GetNPC(slot.Id); } catch { /* registry stale */ }
                if (npc == null) continue;

                ProcessNpc(slot.Id, tier, npc, now);
            }
        }

        private static void ProcessNpc(string slotId, EscortTier tier, ScheduleOne.NPCs.NPC npc, float now)
        {
            Sprite current = null;
            try { current = npc.MugshotSprite; }
            catch { /* some NPCs lazily populate this accessor */ }

            PinnedMugshot pin;
            // On first sight the pin only starts a 5s grace window. Capture happens on a later
            // tick, and only once the sprite is non-null.
            if (!_pins.TryGetValue(slotId, out pin))
            {
                // First acceptance window: wait until current is non-null so we capture the
                // actual game-assigned sprite rather than a premature null.
                pin = new PinnedMugshot { SlotId = slotId, Tier = tier, Captured = null, CapturedInstanceId = 0, NextPollAt = now + CaptureGraceSeconds };
                _pins[slotId] = pin;
            }
            else if (pin.Captured == null)
            {
                // Pin exists but nothing captured yet. Retry capture.
                if (current == null) return;
                if (now < pin.NextPollAt) return;
                pin.Captured = current;
                // Identity is the Unity instance ID, so a different Sprite object counts as
                // changed even if it looks the same. A failed read stores 0.
                try { pin.CapturedInstanceId = current.GetInstanceID(); } catch { pin.CapturedInstanceId = 0; }
                pin.NextPollAt = now + PollInterval;
            }
            else
            {
                // Already captured. Compare and re-push until match.
                if (now < pin.NextPollAt) return; // polling cadence 1 s
                pin.NextPollAt = now + PollInterval;

                if (current == null)
                {
                    // Game cleared it; restore the captured sprite.
                    TryPushSprite(npc, pin.Captured);
                    return;
                }

                int currentInstanceId = 0;
                try { currentInstanceId = current.GetInstanceID(); } catch { }
                if (currentInstanceId != pin.CapturedInstanceId)
                {
                    TryPushSprite(npc, pin.Captured);
                }
            }
        }

        private static void TryPushSprite(ScheduleOne.NPCs.NPC npc, Sprite sprite)
        {
            // A null sprite is never pushed.
            if (npc == null || sprite == null) return;
            try { npc.NPCData.Appearance.Mugshot = sprite; } catch { /* best effort */ }
        }
    }
}
