/*
 * Defines the shared base for escort slot NPCs, which the game registers under their slot id and
 * spawns far beneath the map. On creation it builds a female look, seeded from the slot id and
 * tier, and then starts a coroutine that waits until the live NPC can be found through
 * NPCManager.GetNPC(SlotId). Once it is found, the coroutine unlocks the message contact, applies
 * the tier's canonical name, sets the region and, only if a subclass asks, disables schedule,
 * movement, behaviour, actions, navmesh agent and vision. The internal helpers each look the NPC
 * up again by SlotId and swallow failures. They cover naming, restyling, teleporting, freezing,
 * re-enabling schedule or walking, idle animations and hiding.
 */
using System;
using System.Collections;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using S1API.Entities;
using S1API.Entities.Appearances;
using ScheduleOne.AvatarFramework;
using ScheduleOne.Map;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.Actions;
using ScheduleOne.Vision;
using bigpimpin.Brothel;
using ScheduleOne.Messaging;
using bigpimpin.Helper;
using bigpimpin.Compat;
using ScheduleOne.NPCs.Other;
using ScheduleOne.Core.Equipping.Framework;

namespace bigpimpin.NPC
{
    /// <summary>
    /// Base class for the slot-pool escorts. Each subclass overrides
    /// <see cref="SlotId"/> and <see cref="LocationId"/> to wire the slot to
    /// its assigned location.
    ///
    /// Slot lifecycle (spawn position, hidden-until-used, AI silencing,
    /// naming, look and idle animations) is inherited by every slot.
    /// </summary>
    public abstract class EscortSlotBase : S1API.Entities.NPC
    {
        // ---- Identity contract ----

        protected abstract string SlotId { get; }
        /// <summary>
        /// Compared with "MidnightSuites" to decide tier-slot status, used to look up the
        /// location's stand points, and passed to the appearance palette.
        /// </summary>
        public abstract string LocationId { get; }

        // IsPhysical = true so the slot is a real registered NPC our other code
        // can find via NPCManager.GetNPC(SlotId).
        public override bool IsPhysical => true;
        public override bool IsDealer => false;

        /// <summary>
        /// Read the escort tier from the slot id suffix so virtual
        /// <see cref="InitialTier"/> is correct even when called from the base
        /// constructor before subclass overrides initialize.
        /// Checks are case-insensitive, and an id ending "_exec" gives Executive. Empty ids and
        /// unknown suffixes give null.
        /// </summary>
        public virtual EscortTier? InitialTier
        {
            get
            {
                // The suffixes are mutually exclusive, so test order doesn't matter. For example,
                // an id ending "_MADAM" gives Madam, and an id ending "_vip" gives null.
                string sid = SlotId;
                if (string.IsNullOrEmpty(sid))
                    return null;

                if (sid.EndsWith("_street", StringComparison.OrdinalIgnoreCase))
                    return EscortTier.Street;
                if (sid.EndsWith("_madam", StringComparison.OrdinalIgnoreCase))
                    return EscortTier.Madam;
                if (sid.EndsWith("_exec", StringComparison.OrdinalIgnoreCase))
                    return EscortTier.Executive;
                if (sid.EndsWith("_pres", StringComparison.OrdinalIgnoreCase))
                    return EscortTier.Presidential;

                return null;
            }
        }

        /// <summary>
        /// True only for a MidnightSuites slot, in any letter case, whose id carries a known tier
        /// suffix. This gates the dealer template, the contact unlock and which date product the
        /// slot may deal.
        /// </summary>
        protected virtual bool IsTierEscortSlot =>
            string.Equals(LocationId, "MidnightSuites", StringComparison.OrdinalIgnoreCase)
            && InitialTier != null;

        /// <summary>
        /// The same test as IsTierEscortSlot, exposed under a second name.
        /// </summary>
        protected bool UsesDealerTemplate => IsTierEscortSlot;

        /// <summary>
        /// Maps the tier to its date product id. A null tier falls out of the switch and yields an
        /// empty string.
        /// </summary>
        internal string DealerDateProductId
        {
            get
            {
                switch (InitialTier)
                {
                    case EscortTier.Street: return "bp_escort_street";
                    case EscortTier.Madam: return "bp_escort_madam";
                    case EscortTier.Executive: return "bp_escort_exec";
                    case EscortTier.Presidential: return "bp_escort_pres";
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// A Madam slot at MidnightSuites accepts "BP_ESCORT_MADAM" and rejects "bp_escort_street".
        /// The same slot at any other location rejects every id. Blank input is rejected before the
        /// comparison.
        /// </summary>
        internal bool CanDealDateProduct(string productId)
        {
            return IsTierEscortSlot
                && !string.IsNullOrWhiteSpace(productId)
                && string.Equals(productId, DealerDateProductId, StringComparison.OrdinalIgnoreCase);
        }

        // ---- Generic defaults — subclasses override ----

        protected virtual string DefaultFirstName => "Escort";
        protected virtual string DefaultLastName => "Hidden";
        /// <summary>
        /// With the default false, the setup coroutine stops right after contact unlock, naming and
        /// region. Schedule and AI are left running.
        /// </summary>
        protected virtual bool DisableAIOnSetup => false;

        // ---- Spawn position + ConfigurePrefab ----

        /// <summary>
        /// Hidden spawn position far beneath the map.
        /// </summary>
        public static readonly Vector3 HiddenPos = new Vector3(0f, -2000f, 0f);

        /// <summary>
        /// The identity uses SlotId, which is what later GetNPC(SlotId) lookups rely on. Spawning
        /// at HiddenPos keeps the slot out of view until something teleports it.
        /// </summary>
        protected override void ConfigurePrefab(NPCPrefabBuilder builder)
        {
            builder
                .WithIdentity(SlotId, DefaultFirstName, DefaultLastName)
                .WithSpawnPosition(HiddenPos);

            // Each builder extra is wrapped on its own, so a failure in one never stops the
            // identity and spawn settings from being applied.
            try { builder.EnsureDrinking(null); } catch { }
            try
            {
                // Only Executive and Presidential slots hold a raised phone. Every other tier
                // passes null to the item-holding setup.
                bool phoneHolding = InitialTier == EscortTier.Executive
                    || InitialTier == EscortTier.Presidential;
                builder.EnsureItemHolding(
                    phoneHolding ? "Avatar/Equippables/Phone_Raised" : null);
            }
            catch { }
        }

        /// <summary>
        /// Finds this slot's tier entry in its location definition. It returns false when the tier
        /// is null, the location is unknown or has no tier list, or no entry matches.
        /// </summary>
        private bool TryGetShowroomStandPoint(out TierStandPoint standPoint)
        {
            standPoint = null;
            EscortTier? tier = InitialTier;
            if (tier == null)
                return false;

            LocationDisplayDefinition definition;
            if (!EscortLocations.TryGetDefinition(LocationId, out definition) || definition?.Tiers == null)
                return false;

            // Scans in order, skips null entries, and returns the first entry whose tier matches.
            for (int i = 0; i < definition.Tiers.Count; i++)
            {
                TierStandPoint candidate = definition.Tiers[i];
                if (candidate != null && candidate.Tier == tier.Value)
                {
                    standPoint = candidate;
                    return true;
                }
            }

            return false;
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            try
            {
                ConfigureFemaleAppearance(Appearance);
                // The palette gets the SlotId hash code as its seed, or 0 for a null id, along
                // with the location and tier. This happens before Build so the build picks up the
                // chosen colours.
                EscortAppearancePalette.ApplyForSlotInitial(
                    Appearance,
                    SlotId?.GetHashCode() ?? 0,
                    LocationId,
                    InitialTier);
                Appearance?.Build();
            }
            catch (Exception) { }
            // Naming, region and AI changes need the registered game NPC, which may not exist yet
            // at this point, so they move into a retrying coroutine.
            MelonCoroutines.Start(SetupCoroutine());
        }

        protected virtual void ConfigureFemaleAppearance(NPCAppearance appearance)
        {
            if (appearance == null) return;

            // Sets fixed values for gender, weight, height and skin colour. The same tone is then
            // reused for both face layers.
            appearance.Set<CustomizationFields.Gender>(1f);
            appearance.Set<CustomizationFields.Weight>(0.4f);
            appearance.Set<CustomizationFields.Height>(0.95f);
            appearance.Set<CustomizationFields.SkinColor>(new Color(0.85f, 0.72f, 0.62f));

            Color eyeColor = new Color(0.85f, 0.72f, 0.62f);
            appearance.WithFaceLayer<FaceLayerFields.Eyes>(
                "Avatar/Layers/Face/EyeShadow", eyeColor);
            appearance.WithFaceLayer<FaceLayerFields.Face>(
                "Avatar/Layers/Face/Face_SlightSmile", eyeColor);
        }

        private IEnumerator SetupCoroutine()
        {
            // Retries every frame until TryDisableSystems succeeds or about 10 s of frame time has
            // passed. After that it stops silently.
            float timeout = 10f;
            float elapsed = 0f;
            while (elapsed < timeout)
            {
                if (TryDisableSystems())
                    yield break;
                elapsed += Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// Returns false only while the NPC isn't registered or an unexpected exception escapes,
        /// which makes the coroutine retry. Every later step has its own try, so a failing step
        /// still lets this return true.
        /// </summary>
        private bool TryDisableSystems()
        {
            try
            {
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(SlotId);
                if (npc == null) return false;

                // Runs before the naming step, and only has an effect for tier slots.
                TryUnlockEscortDealerContact(npc);
                try
                {
                    if (InitialTier.HasValue)
                    {
                        // The tier's canonical name goes both into the NPC data and into the
                        // message conversation, so the contact entry shows the same name.
                        var (fn, ln) = EscortManager.GetCanonicalNameForTier(InitialTier.Value);
                        ApplyName(fn, ln);
                        ApplyConversationName(npc, fn, ln);
                    }
                }
                catch { }

                // The region is set for every slot, whether or not AI is disabled.
                try { npc.Region = EMapRegion.Downtown; } catch { }

                if (!DisableAIOnSetup)
                {
                    // Keep AI and the vanilla ScheduleManager enabled.
                    return true;
                }

                try
                {
                    // Passing true also finds schedule managers on inactive children. The schedule
                    // is disabled before its component is switched off.
                    NPCScheduleManager sched = npc.gameObject
                        .GetComponentInChildren<NPCScheduleManager>(true);
                    if (sched != null)
                    {
                        try { sched.DisableSchedule(); } catch { }
                        sched.enabled = false;
                    }
                }
                catch { }

                try
                {
                    if (npc.Movement != null)
                    {
                        // Movement is paused and its agent released before the component itself is
                        // disabled.
                        try { npc.Movement.PauseMovement(); } catch { }
                        try { npc.Movement.SetAgentEnabled(false); } catch { }
                        npc.Movement.enabled = false;
                    }
                }
                catch { }

                try { if (npc.Behaviour != null) npc.Behaviour.enabled = false; }
                catch { }

                try
                {
                    var actions = npc.gameObject.GetComponent<NPCActions>();
                    if (actions != null)
                    {
                        // Disabling a MonoBehaviour does not stop its running coroutines, so they
                        // are stopped explicitly first.
                        try { actions.StopAllCoroutines(); } catch { }
                        actions.enabled = false;
                    }
                }
                catch { }

                try
                {
                    var agent = npc.gameObject.GetComponent<UnityEngine.AI.NavMeshAgent>();
                    if (agent != null) agent.enabled = false;
                }
                catch { }

                try
                {
                    // Vision is switched off as well, including on an inactive child.
                    var cone = npc.gameObject.GetComponentInChildren<VisionCone>(true);
                    if (cone != null) cone.enabled = false;
                }
                catch { }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Ensures the slot NPC is known for dealer/date contact UI.
        /// Called from TryDisableSystems once GetNPC succeeds.
        /// </summary>
        private void TryUnlockEscortDealerContact(ScheduleOne.NPCs.NPC npc)
        {
            // Only tier slots are made known by default. Other slots keep whatever contact state
            // the game gives them.
            if (!IsTierEscortSlot || npc == null)
                return;

            try
            {
                npc.NPCData.Messaging.IsKnownByDefault = true;
            }
            catch { }
        }

        /// <summary>
        /// Counts as registered only when the NPC, its GameObject and its Transform all resolve.
        /// Any exception counts as not registered.
        /// </summary>
        internal bool IsRegistered()
        {
            try
            {
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(SlotId);
                if (npc == null) return false;
                if (npc.gameObject == null) return false;
                if (npc.transform == null) return false;
                return true;
            }
            catch { return false; }
        }

        internal string Id => SlotId;

        /// <summary>
        /// Leaves HiddenPos in the out value whenever it returns false.
        /// </summary>
        internal bool TryGetPosition(out Vector3 position)
        {
            position = HiddenPos;
            try
            {
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(SlotId);
                if (npc == null || npc.gameObject == null || npc.transform == null) return false;
                position = npc.transform.position;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// An empty first name leaves the current first name unchanged. An empty last name clears
        /// HasLastName but keeps the old LastName text.
        /// </summary>
        internal void ApplyName(string firstName, string lastName)
        {
            try
            {
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(SlotId);
                if (npc == null) return;

                if (!string.IsNullOrEmpty(firstName))
                    npc.NPCData.BasicInfo.FirstName = firstName;

                if (!string.IsNullOrEmpty(lastName))
                {
                    npc.NPCData.BasicInfo.LastName = lastName;
                    npc.NPCData.BasicInfo.HasLastName = true;
                }
                else
                {
                    npc.NPCData.BasicInfo.HasLastName = false;
                }
            }
            catch (Exception)
            {
            }
        }

        private static void ApplyConversationName(ScheduleOne.NPCs.NPC npc, string firstName, string lastName)
        {
            try
            {
                MSGConversation convo = npc?.MSGConversation;
                if (convo == null)
                {
                    return;
                }

                // First "X" with last "Y" gives "X Y", and first "X" with a blank last name gives
                // "X". A blank result leaves the contact name untouched.
                string displayName = string.IsNullOrWhiteSpace(lastName)
                    ? firstName
                    : firstName + " " + lastName;
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    return;
                }

                convo.contactName = displayName;
                try
                {
                    // Refreshed after the rename so the conversation preview picks up the new
                    // name.
                    convo.RefreshPreviewText();
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Restyles the live slot for a given escort in this order: clear the old layers, reapply
        /// the base body, apply the escort's palette, build, then push the custom settings into the
        /// avatar. Without the clear, layers from the previous escort would stay in the settings
        /// lists.
        /// </summary>
        internal void ApplyEscortLook(EscortInstance escort)
        {
            if (escort == null) return;

            try
            {
                if (Appearance == null) return;

                ClearAppearanceLayers(Appearance);
                ConfigureFemaleAppearance(Appearance);
                EscortAppearancePalette.ApplyForEscort(Appearance, escort);
                Appearance.Build();

                // Read through reflection after Build. If it is null, the avatar keeps its current
                // look.
                AvatarSettings cas = GetCustomAvatarSettings(Appearance);
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(SlotId);
                if (npc?.Avatar != null && cas != null)
                {
                    try
                    {
                        npc.Avatar.LoadAvatarSettings(cas);
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Goes through ApplyName, so with the defaults "Escort" and "Hidden" the last name is set
        /// and HasLastName becomes true.
        /// </summary>
        internal void ResetName()
        {
            ApplyName(DefaultFirstName, DefaultLastName);
        }

        /// <summary>
        /// Resolved once per type. If the private field isn't found, this stays null, and both
        /// clearing layers and loading the avatar are skipped.
        /// </summary>
        private static readonly FieldInfo _customSettingsField =
            typeof(NPCAppearance).GetField("_customAvatarSettings",
                                            BindingFlags.Instance | BindingFlags.NonPublic);

        private static AvatarSettings GetCustomAvatarSettings(NPCAppearance appearance)
        {
            if (appearance == null || _customSettingsField == null) return null;
            try
            {
                return _customSettingsField.GetValue(appearance) as AvatarSettings;
            }
            catch { return null; }
        }

        /// <summary>
        /// Empties the body, accessory and face layer lists in place. Each clear is guarded
        /// separately.
        /// </summary>
        private static void ClearAppearanceLayers(NPCAppearance appearance)
        {
            AvatarSettings cas = GetCustomAvatarSettings(appearance);
            if (cas == null) return;
            try { cas.BodyLayerSettings?.Clear(); } catch { }
            try { cas.AccessorySettings?.Clear(); } catch { }
            try { cas.FaceLayerSettings?.Clear(); } catch { }
        }

        /// <summary>
        /// Reposition this NPC's already-instantiated GameObject. No-op if the
        /// NPC is not registered.
        /// </summary>
        internal void TeleportTo(Vector3 worldPos, float yaw, bool snapToNavMesh)
        {
            // Same move, discarding where the NPC actually ended up.
            TeleportTo(worldPos, yaw, snapToNavMesh, out _);
        }

        internal void TeleportTo(Vector3 worldPos, float yaw, bool snapToNavMesh, out Vector3 appliedPosition)
        {
            // The out value stays equal to worldPos when the NPC isn't found or the move throws.
            appliedPosition = worldPos;
            try
            {
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(SlotId);
                if (npc == null || npc.gameObject == null || npc.transform == null) return;

                Vector3 target = worldPos;
                if (snapToNavMesh)
                {
                    try
                    {
                        // Samples from 1 m above the requested point within 3 m. For example,
                        // (10,0,5) is sampled at (10,1,5) and the nearest navmesh hit is used
                        // instead. With no hit, or an exception, the raw point is kept.
                        if (UnityEngine.AI.NavMesh.SamplePosition(
                                worldPos + Vector3.up * 1f,
                                out UnityEngine.AI.NavMeshHit hit,
                                3f,
                                UnityEngine.AI.NavMesh.AllAreas))
                            target = hit.position;
                    }
                    catch { }
                }

                Transform t = npc.transform;
                t.position = target;
                // Only yaw is applied. Pitch and roll are zeroed.
                t.rotation = Quaternion.Euler(0f, yaw, 0f);
                appliedPosition = target;
            }
            catch (Exception) { }
        }

        internal void BeginSmokingIdle()
        {
            try
            {
                // Returns early when an idle is already running, so calling this twice doesn't
                // restart or replace the current animation.
                if (EscortIdleAnimation.IsActive(SlotId))
                    return;
                EscortIdleAnimation.BeginRandom(SlotId, InitialTier);
            }
            catch { }
        }

        internal void EndSmokingIdle()
        {
            try { EscortIdleAnimation.End(SlotId); } catch { }
        }

        /// <summary>
        /// Unlike BeginSmokingIdle, this does not check IsActive before starting the POI idle.
        /// </summary>
        internal void BeginPoiIdle(EscortPOIType poiType)
        {
            try { EscortIdleAnimation.BeginForPoi(SlotId, poiType, InitialTier); }
            catch { }
        }

        internal bool IsSmokingActive()
        {
            try { return EscortIdleAnimation.IsActive(SlotId); }
            catch { return false; }
        }

        /// <summary>
        /// A showroom smoke break is simply the random idle, with the same already-active guard.
        /// </summary>
        internal void StartShowroomSmokeBreak() => BeginSmokingIdle();

        /// <summary>
        /// Stops movement and the navmesh agent only. Schedule, behaviour and actions are left as
        /// they are.
        /// </summary>
        internal void FreezeForShowroom()
        {
            try
            {
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(SlotId);
                if (npc == null) return;
                try
                {
                    if (npc.Movement != null)
                    {
                        try { npc.Movement.PauseMovement(); } catch { }
                        try { npc.Movement.SetAgentEnabled(false); } catch { }
                        npc.Movement.enabled = false;
                    }
                }
                catch { }
                try
                {
                    var agent = npc.gameObject.GetComponent<UnityEngine.AI.NavMeshAgent>();
                    if (agent != null) agent.enabled = false;
                }
                catch { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Turns behaviour, schedule and actions back on. The schedule component is enabled before
        /// EnableSchedule and EnforceState run. Movement and the agent are untouched, and
        /// PrepareForWalk restores those.
        /// </summary>
        internal void ActivateShowroomSchedule()
        {
            try
            {
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(SlotId);
                if (npc == null) return;
                try { if (npc.Behaviour != null) npc.Behaviour.enabled = true; }
                catch { }
                try
                {
                    NPCScheduleManager sched = npc.gameObject
                        .GetComponentInChildren<NPCScheduleManager>(true);
                    if (sched != null)
                    {
                        sched.enabled = true;
                        try { sched.EnableSchedule(); } catch { }
                        try { sched.EnforceState(); } catch { }
                    }
                }
                catch { }
                try
                {
                    var actions = npc.gameObject.GetComponent<NPCActions>();
                    if (actions != null) actions.enabled = true;
                }
                catch { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Turns on the agent component, then the movement component and its agent, resumes
        /// movement, and finally enables behaviour.
        /// </summary>
        internal void PrepareForWalk()
        {
            try
            {
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(SlotId);
                if (npc == null) return;
                try
                {
                    var agent = npc.gameObject.GetComponent<UnityEngine.AI.NavMeshAgent>();
                    if (agent != null) agent.enabled = true;
                }
                catch { }
                try
                {
                    if (npc.Movement != null)
                    {
                        npc.Movement.enabled = true;
                        try { npc.Movement.SetAgentEnabled(true); } catch { }
                        try { npc.Movement.ResumeMovement(); } catch { }
                    }
                }
                catch { }
                try { if (npc.Behaviour != null) npc.Behaviour.enabled = true; }
                catch { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the position read back after hiding. If the NPC can't be found, it returns
        /// HiddenPos.
        /// </summary>
        internal Vector3 HideAtHiddenPosition()
        {
            Vector3 hidden = HiddenPos;
            try
            {
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(SlotId);
                if (npc == null || npc.gameObject == null || npc.transform == null) return hidden;

                // The idle animation is ended first, so nothing keeps playing on the hidden body.
                EndSmokingIdle();

                try { npc.Movement?.Stop(); } catch { }
                try { npc.Movement?.SetAgentEnabled(false); } catch { }
                // The warp goes through movement, and the transform is also set directly below.
                // The position therefore ends at HiddenPos even if the warp throws.
                try { npc.Movement?.Warp(HiddenPos); } catch { }

                try
                {
                    if (npc.Movement != null)
                        npc.Movement.enabled = false;
                }
                catch { }

                // The agent component is disabled directly, in addition to disabling it through
                // movement.
                try
                {
                    var agent = npc.gameObject.GetComponent<UnityEngine.AI.NavMeshAgent>();
                    if (agent != null) agent.enabled = false;
                }
                catch { }

                try
                {
                    NPCScheduleManager sched = npc.gameObject
                        .GetComponentInChildren<NPCScheduleManager>(true);
                    if (sched != null)
                    {
                        try { sched.DisableSchedule(); } catch { }
                        sched.enabled = false;
                    }
                }
                catch { }

                try { if (npc.Behaviour != null) npc.Behaviour.enabled = false; }
                catch { }

                npc.transform.position = HiddenPos;
                npc.transform.rotation = Quaternion.identity;

                // Hides the model as well as moving it below the map.
                try { npc.SetVisible(false, false); }
                catch { }

                hidden = npc.transform.position;
            }
            catch (Exception) { }

            return hidden;
        }

        /// <summary>
        /// Hidden means y at or below -100, which HiddenPos (y -2000) satisfies. For example, y
        /// -2000 gives true and y 0 gives false. A missing NPC or an exception also counts as
        /// hidden.
        /// </summary>
        internal bool IsHidden()
        {
            try
            {
                ScheduleOne.NPCs.NPC npc = NPCManager.GetNPC(SlotId);
                if (npc == null || npc.transform == null) return true;
                return npc.transform.position.y <= -100f;
            }
            catch { return true; }
        }
    }
}
