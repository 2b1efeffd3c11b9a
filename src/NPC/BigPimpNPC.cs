/*
 * Replaces the game NPC registered under "big_pimp" with a stationary figure drawn from an
 * embedded GLB model, and supplies its messaging icon. On creation a coroutine waits for that NPC
 * to register, pins it at a sampled spawn point and switches off its schedule, movement, AI and
 * selected behaviours. It then imports the GLB as a child named "BigPimpModel", scales and hardens
 * it, and strips every other renderer on the NPC. Model and NPC state live in static fields, so
 * the repeatedly called entry points (EnsureClientModelVisible, EnforceDummyHidden,
 * ApplyVisibilityFromRaveState) all work on one shared model. Visibility requests made before the
 * model exists are queued and applied once the import finishes, and clients attach the model to
 * the replicated NPC through their own coroutine.
 */
using ScheduleOne.Map;
using ScheduleOne.NPCs;
using ScheduleOne.NPCs.Actions;

using bigpimpin.Gltf;
using bigpimpin.Helper;
using bigpimpin.World;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;

namespace bigpimpin.NPC
{
    using NPC = ScheduleOne.NPCs.NPC;

    /// <summary>
    /// S1API wrapper for the custom NPC. The instance members handle prefab setup, icons and the
    /// setup coroutine. Everything that later code reads or drives frame by frame is static.
    /// </summary>
    public sealed class BigPimpNPC : S1API.Entities.NPC
    {
        /// <summary>
        /// Set by the constructor, so it holds the most recently constructed wrapper.
        /// ResolveGameNpc, TrySetMugshot and other static paths use it to reach instance members.
        /// </summary>
        public static BigPimpNPC Instance { get; private set; }
        /// <summary>
        /// The live game-level NPC the model is attached to and anchored through. CacheGameNpc only
        /// fills it when empty, but setup, the client attach coroutine, the re-attach path and
        /// ResolveGameNpc assign it directly and may replace it.
        /// </summary>
        public static NPC CachedGameNpc { get; private set; }

        /// <summary>
        /// Marks the NPC as having a body in the world, so the builder gives it a spawn position
        /// and a GameObject.
        /// </summary>
        public override bool IsPhysical => true;

        /// <summary>
        /// Sprite and texture are created once by LoadCachedIconSprite and reused for the prefab
        /// icon, the wrapper Icon and the game NPC's mugshot.
        /// </summary>
        private static Sprite _cachedIconSprite;
        private static Texture2D _cachedIconTexture;

        /// <summary>
        /// The root GameObject of the imported GLB model.
        ///
        /// HOST: child of the live game-NPC root.
        /// CLIENT: child of the replicated-NPC root.
        /// </summary>
        private static GameObject _modelRoot;

        /// <summary>
        /// Visibility set by <see cref="SetVisible"/> *before* the GLB has
        /// finished loading (i.e. `_modelRoot == null`). Applied once the
        /// model root exists.
        /// </summary>
        private static bool? _pendingVisibility;


        /// <summary>
        /// Cached world pose of the model's parent, captured the last time
        /// SetVisible(false) was applied. Restored when the model is shown
        /// again so it doesn't end up at a stale position.
        /// </summary>
        private static Vector3? _cachedWorldPos;
        /// <summary>
        /// Paired with _cachedWorldPos. SetVisible restores the pose only when both values are set.
        /// </summary>
        private static Quaternion? _cachedWorldRot;

        /// <summary>
        /// Last visibility SetVisible applied. It starts true, so the model counts as shown until
        /// it is explicitly hidden. EnsureClientModelVisible reactivates an inactive model only
        /// while this is true.
        /// </summary>
        private static bool _lastVisible = true;

        /// <summary>
        /// Countdown for the debug status log in EnsureClientModelVisible. When it reaches zero it
        /// is reset to 3 seconds.
        /// </summary>
        private static float _visDiagTimer;
        /// <summary>
        /// World point the NPC is re-pinned to by EnsureNpcAnchored. The host sets it in
        /// TryDisableNPCSystems. A client seeds it only from a NavMesh hit, and anchoring does
        /// nothing while it is null.
        /// </summary>
        private static Vector3? _spawnTarget;
        /// <summary>
        /// Rotation applied together with _spawnTarget when the NPC is pulled back.
        /// </summary>
        private static Quaternion _spawnRot = Quaternion.identity;
        /// <summary>
        /// Cached renderer list of the model. _glbRenderersRoot records which model root it was
        /// taken from, so a new or re-attached model forces a rescan.
        /// </summary>
        private static Renderer[] _glbRenderers;
        private static GameObject _glbRenderersRoot;
        /// <summary>
        /// One-shot flag so the anchor pull is logged only the first time it happens.
        /// </summary>
        private static bool _loggedAnchorPull;
        /// <summary>
        /// Guards EnsureModelOnExistingNpc against starting a second attach coroutine. It is
        /// cleared when the wait for the replicated NPC times out and before a re-attach.
        /// </summary>
        private static bool _clientAttachStarted;
        /// <summary>
        /// Countdown for EnforceDummyHidden. It starts at zero, so the first call strips renderers
        /// at once and later calls strip them at most once per DUMMY_HIDE_INTERVAL seconds.
        /// </summary>
        private static float _dummyHideTimer;
        private const float DUMMY_HIDE_INTERVAL = 1f;

        /// <summary>
        /// Registry ID used for every NPCManager.GetNPC lookup and in the prefab identity. The
        /// debug counter compares lower-cased registry IDs against it, so it must stay lower case
        /// to be counted.
        /// </summary>
        public const string NpcId = "big_pimp";

        /// <summary>
        /// Runs when S1API creates the wrapper. It records the instance and tries to grab the game
        /// NPC before any other code needs it.
        /// </summary>
        public BigPimpNPC()
        {
            Instance = this;

            // Cache the live NPC component as early as possible — at construction
            // time the underlying Unity GameObject may already be alive.
            // CacheGameNpc keeps the *first* NPC instance, so the later
            // registry-side assignment won't overwrite us.
            try
            {
                // gameObject may still be null at construction, and the conditional access then
                // leaves maybeNpc null, so nothing is cached yet.
                var maybeNpc = gameObject?.GetComponent<NPC>();
                if (maybeNpc != null)
                {
                    CachedGameNpc = maybeNpc;
                    ConfigureMessagingRegion(maybeNpc, "ctor");
                    BPLog.Debug("[bigpimpin] CachedGameNpc set early in ctor");
                }
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] Early CachedGameNpc failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Declares the prefab's ID and first and last name, the icon loaded from the embedded PNG
        /// (null if it cannot be loaded), and the configured spawn position. The live NPC is moved
        /// to a sampled point later in TryDisableNPCSystems.
        /// </summary>
        protected override void ConfigurePrefab(
            S1API.Entities.NPCPrefabBuilder builder)
        {
            builder
                .WithIdentity(NpcId, "Big", "Pimp")
                .WithIcon(LoadCachedIconSprite())
                .WithSpawnPosition(WorldPositions.GetBigPimpSpawnPosition());
        }

        /// <summary>
        /// Stores the NPC only if none is cached yet, so repeated calls keep the first one. Null
        /// input is ignored.
        /// </summary>
        internal static void CacheGameNpc(NPC npc)
        {
            if (npc == null) return;
            if (CachedGameNpc != null) return;
            CachedGameNpc = npc;

            ConfigureMessagingRegion(npc, "cache");
        }

        /// <summary>
        /// Forces the NPC's Region to Downtown, writing only when it differs. The source tag only
        /// labels the log line. A throw from the Region setter is logged and swallowed.
        /// </summary>
        private static void ConfigureMessagingRegion(NPC npc, string source)
        {
            if (npc == null) return;
            try
            {
                if (npc.Region != EMapRegion.Downtown)
                {
                    npc.Region = EMapRegion.Downtown;
                    BPLog.Debug($"[bigpimpin] NPC.Region set to Downtown ({source})");
                }
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn($"[bigpimpin] Setting Region failed ({source}): {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the icon synchronously before starting the asynchronous setup, because the setup
        /// coroutine needs the NPC registered and only refreshes icons at its very end.
        /// </summary>
        protected override void OnCreated()
        {
            base.OnCreated();
            BPLog.Debug("[bigpimpin] BigPimpNPC OnCreated — waiting for registration");

            // Set the Messages-App mugshot now, synchronously, before the
            // messaging contact reads the sprite.
            try
            {
                var sprite = LoadCachedIconSprite();
                if (sprite != null)
                {
                    Icon = sprite;
                    BPLog.Debug("[bigpimpin] Mugshot set early (OnCreated)");
                }
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] Early mugshot failed: " + ex.Message);
            }

            // The coroutine runs through MelonLoader, not a MonoBehaviour, so it keeps running
            // even when the wrapper's GameObject is inactive.
            MelonCoroutines.Start(SetupCoroutine());
        }

        /// <summary>
        /// Drives setup in this order: wait for registration and disable the NPC's systems, import
        /// the GLB, re-strip foreign renderers for 30 frames, then after half a second refresh the
        /// messaging icons.
        /// </summary>
        private System.Collections.IEnumerator SetupCoroutine()
        {
            // Wait for NPC to register
            float timeout = 10f;
            // Time.deltaTime is scaled game time, so the 10-second limit stretches or shrinks with
            // the time scale, and one attempt is made per frame.
            float elapsed = 0f;
            while (elapsed < timeout)
            {
                if (TryDisableNPCSystems()) break;
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Success breaks out while elapsed is still under the limit, so reaching this branch
            // means every attempt failed and the model is never loaded.
            if (elapsed >= timeout)
            {
                MelonLogger.Error("[bigpimpin] TryDisableNPCSystems timed out — NPC never registered");
                yield break;
            }

            // Load and attach the GLB model — assets\bigpimpin.glb only.
            yield return LoadGlbModel();

            // Re-assert the renderer strip over the next 30 frames. The GLB
            // child is whitelisted by name and survives the strip.
            for (int i = 0; i < 30; i++)
            {
                // The NPC is looked up again every frame instead of held, so a replacement of the
                // registered NPC during these frames is still stripped.
                NPC reNpc = null;
                try { reNpc = NPCManager.GetNPC(NpcId); } catch { }
                if (reNpc != null) DisableNonModelRenderers(reNpc.gameObject);
                yield return null;
                reNpc = null;
            }

            // Give the game's own init ~500ms, then apply the mugshot again.
            yield return new WaitForSeconds(0.5f);
            // Failures here are swallowed. TrySetMugshot and RefreshMessagingIcons can be called
            // again later to set the icon.
            try { RefreshMessagingIcons(); } catch { }
        }

        /// <summary>
        /// One setup attempt. It returns false while the NPC is not registered or when any step
        /// throws, so SetupCoroutine retries on the next frame. A true result means the NPC was
        /// positioned, _spawnTarget was set and every listed system was disabled.
        /// </summary>
        private bool TryDisableNPCSystems()
        {
            try
            {
                var npc = NPCManager.GetNPC(NpcId);
                if (npc == null) return false;

                // Resolve the spawn target once. Re-applied every frame by
                // EnsureNpcAnchored.
                bool navMeshHit;
                // Also sets _spawnTarget even when the NavMesh sampling missed and the raycast or
                // configured point is used. A client only accepts a NavMesh hit in
                // EnsureNpcAnchored.
                Vector3 spawn = ComputeSpawnTarget(out navMeshHit);
                npc.transform.position = spawn;
                npc.transform.rotation = Quaternion.Euler(
                    0f, WorldPositions.GetBigPimpSpawnYaw(), 0f);
                CachedGameNpc = npc;
                _spawnTarget = spawn;
                _spawnRot = npc.transform.rotation;

                BPLog.Debug(
                    $"[bigpimpin] NPC positioned at "
                    + $"({spawn.x:F1}, {spawn.y:F1}, {spawn.z:F1}) "
                    + $"(navMeshHit={navMeshHit})");

                ConfigureMessagingRegion(npc, "setup");

                // Disable behaviors
                var sched = npc.gameObject.GetComponentInChildren<NPCScheduleManager>(true);
                // Each call is wrapped on its own so a throwing DisableSchedule still lets the
                // component be disabled.
                if (sched != null) { try { sched.DisableSchedule(); } catch { } sched.enabled = false; }
                if (npc.Movement != null)
                {
                    // Movement is paused and its agent turned off before the component is
                    // disabled, so no path in progress keeps moving the NPC.
                    try { npc.Movement.PauseMovement(); } catch { }
                    try { npc.Movement.SetAgentEnabled(false); } catch { }
                    npc.Movement.enabled = false;
                }
                if (npc.Behaviour != null) npc.Behaviour.enabled = false;

                var actions = npc.gameObject.GetComponent<NPCActions>();
                // Stopping the coroutines before disabling the component matters, because
                // disabling a MonoBehaviour does not stop coroutines it already started.
                if (actions != null) { try { actions.StopAllCoroutines(); } catch { } actions.enabled = false; }

                var agent = npc.gameObject.GetComponent<NavMeshAgent>();
                if (agent != null) agent.enabled = false;
                var cone = npc.gameObject.GetComponentInChildren<ScheduleOne.Vision.VisionCone>(true);
                if (cone != null) cone.enabled = false;
                var equippables = npc.gameObject.GetComponentsInChildren<ScheduleOne.AvatarFramework.Equipping.AvatarEquippable>(true);
                foreach (var eq in equippables)
                {
                    if (eq == null) continue;
                    // Cancel any in-flight equip/unequip coroutine
                    try { eq.StopAllCoroutines(); } catch { }
                    eq.enabled = false;
                }
                // Name-based sweep over every MonoBehaviour, active or not. The match is a
                // case-sensitive substring test, so any type whose name contains one of these
                // words is disabled, including types of other mods attached to the NPC.
                var allComponents = npc.gameObject.GetComponentsInChildren<MonoBehaviour>(true);
                foreach (var mb in allComponents)
                {
                    if (mb == null) continue;
                    string cn = mb.GetType().Name;
                    // Disable weather, environment, vision and equipping behaviours.
                    if (cn.Contains("Weather") || cn.Contains("Environment") ||
                        cn.Contains("Vision") || cn.Contains("Equip"))
                        mb.enabled = false;
                }

                // Hide every renderer outside the GLB model, including the
                // game's own avatar.
                DisableNonModelRenderers(npc.gameObject);

                BPLog.Debug("[bigpimpin] NPC systems disabled");
                return true;
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] TryDisableNPCSystems: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Keep the Pimp standing still by pausing and disabling his movement,
        /// his NavMeshAgent and his behaviour component.
        /// </summary>
        internal static void EnsureNpcStationary(NPC npc)
        {
            // Reading gameObject on a destroyed NPC can throw, so it is read inside a try and a
            // null result ends the call.
            if (npc == null) return;
            GameObject npcGo = null;
            try { npcGo = npc.gameObject; } catch { }
            if (npcGo == null) return;

            // Each guard only acts while the component is still enabled, so repeated calls write
            // nothing once the NPC is stopped. Each block is caught on its own so one failure does
            // not skip the rest.
            try
            {
                var move = npc.Movement;
                if (move != null && move.enabled)
                {
                    try { move.PauseMovement(); } catch { }
                    try { move.SetAgentEnabled(false); } catch { }
                    move.enabled = false;
                }
            }
            catch { }

            try
            {
                var agent = npcGo.GetComponent<NavMeshAgent>();
                if (agent != null && agent.enabled) agent.enabled = false;
            }
            catch { }

            try
            {
                if (npc.Behaviour != null && npc.Behaviour.enabled)
                    npc.Behaviour.enabled = false;
            }
            catch { }
        }

        /// <summary>
        /// Shows or hides only the GLB model root, never the game NPC. On a client the request is
        /// always turned into "show". On the host a departed NPC is always hidden. Before the model
        /// exists the request is queued in _pendingVisibility and LoadGlbModel applies it.
        /// Exceptions are logged and swallowed.
        /// </summary>
        public static void SetVisible(bool visible)
        {
            try
            {
                bool isClient = false;
                // If the host check throws, the caller is treated as the host.
                try { isClient = !NetworkHelper.IsHost; } catch { }

                // Clients never hide the model, so hide requests, including rave hides routed
                // through ApplyVisibilityFromRaveState, have no effect there.
                if (isClient) visible = true;

                if (visible && !isClient)
                {
                    try
                    {
                        if (PimpProgressionManager.IsBigPimpDeparted)
                            visible = false;
                    }
                    catch { }
                }

                // A later call overwrites the queued value, so only the last request before the
                // model loads is applied.
                if (_modelRoot == null)
                {
                    _pendingVisibility = visible;
                    BPLog.Debug($"[bigpimpin] BigPimp model not ready — queued visibility={visible}");
                    return;
                }

                // Returns early only when both the recorded state and the actual activeSelf
                // already match, so a model deactivated by other code is still set again.
                if (_lastVisible == visible && _modelRoot.activeSelf == visible) return;

                // The parent is normally the NPC transform. A parentless model falls back to its
                // own transform, and then its own pose is cached.
                var parent = _modelRoot.transform.parent ?? _modelRoot.transform;
                if (!visible)
                {
                    // The pose is captured before hiding so that showing again puts the NPC back
                    // where it stood when it was hidden.
                    _cachedWorldPos = parent.position;
                    _cachedWorldRot = parent.rotation;
                }

                _modelRoot.SetActive(visible);
                _lastVisible = visible;

                if (visible && _cachedWorldPos.HasValue && _cachedWorldRot.HasValue)
                {
                    // Restores the cached pose whenever one exists, even if the NPC was moved on
                    // purpose while the model was hidden. EnsureNpcAnchored then re-pins it to the
                    // spawn if it is more than 0.2 m away.
                    parent.SetPositionAndRotation(_cachedWorldPos.Value, _cachedWorldRot.Value);
                }

                BPLog.Debug($"[bigpimpin] BigPimp model visibility -> {visible}");
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] BigPimpNPC.SetVisible: " + ex.Message);
            }
        }

        /// <summary>
        /// Last hide state pushed from the rave mod. It starts false, so a first call that reports
        /// "do not hide" changes nothing.
        /// </summary>
        private static bool _hiddenForRave;

        // When the rave mod is installed, route visibility through its state: hide when the rave
        // wants the Pimp hidden, show again when it ends. Only a change acts, so the other gates
        // (before Nelson's call, after he departs) are not undone every frame.
        public static void ApplyVisibilityFromRaveState()
        {
            if (!RaveModBridge.IsRaveModLoaded) return;
            // Example: the rave reports hide while _hiddenForRave is false, so the flag becomes
            // true and SetVisible(false) runs. On the next tick, with the same report, the call
            // returns at the equality check.
            bool hide = RaveModBridge.ShouldHideBigPimpForRave;
            if (hide == _hiddenForRave) return;
            _hiddenForRave = hide;
            SetVisible(!hide);
        }

        /// <summary>
        /// Compute a sampled spawn target for the Big Pimp.
        /// Tries NavMesh sampling first; when no NavMesh point lies within
        /// 3 m horizontally of the configured spawn, falls back to a raycast
        /// onto the floor surface.
        /// </summary>
        private static Vector3 ComputeSpawnTarget(out bool navMeshHit)
        {
            // Tries the configured point and then heights 2 m above, 2 m below, 4 m above and 4 m
            // below it. It takes the first NavMesh hit within 3 m horizontally. Example with spawn
            // (10, 5, 20): a hit at (12, 5, 22) gives 2²+2²=8 ≤ 9 and is taken, while (12.5, 5,
            // 22) gives 10.25 > 9 and the next height is tried.
            Vector3 cfgSpawn = WorldPositions.GetBigPimpSpawnPosition();
            Vector3 spawn = cfgSpawn;
            navMeshHit = false;
            float[] liftAttempts = { 0.0f, 2.0f, -2.0f, 4.0f, -4.0f };
            foreach (float lift in liftAttempts)
            {
                NavMeshHit hit;
                if (NavMesh.SamplePosition(
                    new Vector3(cfgSpawn.x, cfgSpawn.y + lift, cfgSpawn.z),
                    out hit, 3.0f, NavMesh.AllAreas))
                {
                    float dx = hit.position.x - cfgSpawn.x;
                    float dz = hit.position.z - cfgSpawn.z;
                    // SamplePosition's 3 m radius is measured in 3D, so the extra horizontal test
                    // rejects points that qualify only because of the vertical lift.
                    if (dx * dx + dz * dz <= 3.0f * 3.0f)
                    {
                        spawn = hit.position;
                        navMeshHit = true;
                        break;
                    }
                }
            }
            // Fallback: a ray cast straight down from a height of 200 m over 500 m reaches
            // surfaces down to a height of -300 m. If it also misses, the unmodified configured
            // position is returned.
            if (!navMeshHit)
            {
                RaycastHit rh;
                if (Physics.Raycast(
                    new Vector3(cfgSpawn.x, 200f, cfgSpawn.z),
                    Vector3.down,
                    out rh,
                    500f))
                {
                    spawn = rh.point;
                }
            }
            return spawn;
        }

        /// <summary>
        /// Re-pin the Pimp to his spawn spot every frame so he cannot drift.
        ///
        /// Skipped when the world Pimp has departed - his place is then
        /// no longer this spawn.
        /// </summary>
        public static void EnsureNpcAnchored()
        {
            // Order per call: bail out if departed, seed the client target once, stop movement,
            // then pull the NPC back if it moved. Each step is caught on its own so a failing stop
            // does not prevent the pull.
            try
            {
                // World Pimp has departed - do not drag him back to the spawn.
                if (PimpProgressionManager.IsBigPimpDeparted) return;

                // Only clients seed here, and only from a real NavMesh hit. On a miss the target
                // stays null and seeding is retried on the next call.
                if (_spawnTarget == null && !NetworkHelper.IsHost)
                {
                    try
                    {
                        Vector3 newTarget = ComputeSpawnTarget(out bool navMeshHit);
                        if (navMeshHit)
                        {
                            _spawnTarget = newTarget;
                            _spawnRot = Quaternion.Euler(0f, WorldPositions.GetBigPimpSpawnYaw(), 0f);
                            BPLog.Debug("[bigpimpin][anchor] client _spawnTarget seeded at " + newTarget.ToString("F1"));
                        }
                    }
                    catch { }
                }

                try { EnsureNpcStationary(CachedGameNpc); } catch { }
                try
                {
                    if (_spawnTarget != null && CachedGameNpc != null
                        && CachedGameNpc.gameObject != null)
                    {
                        var t = CachedGameNpc.transform;
                        // The squared threshold 0.04 equals 0.2 m. A drift of 0.15 m (0.0225) is
                        // left alone, while 0.3 m (0.09) snaps the NPC back to position and
                        // rotation.
                        if ((t.position - _spawnTarget.Value).sqrMagnitude > 0.04f)
                        {
                            t.SetPositionAndRotation(_spawnTarget.Value, _spawnRot);
                            if (!_loggedAnchorPull)
                            {
                                _loggedAnchorPull = true;
                                BPLog.Debug("[bigpimpin][anchor] Pimp war abgewandert -> zurueck auf " + _spawnTarget.Value.ToString("F1"));
                            }
                        }
                    }
                }
                catch { }
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin][anchor] " + ex.Message);
            }
        }

        /// <summary>
        /// Invoked from bigpimpin every frame. Works around a quirk in
        /// S1 where re-activating a parent GameObject doesn't re-fire
        /// OnEnable on Renderers that were force-disabled via
        /// .enabled=false. We re-assert rendering every frame while the
        /// model is active.
        /// </summary>
        public static void EnsureClientModelVisible()
        {
            // Despite the name it also runs on the host once the payphone call has completed. It
            // anchors the NPC, re-attaches a destroyed model, reactivates the NPC object and
            // model, and re-enables any model renderer that is switched off.
            try
            {
                if (PimpProgressionManager.IsBigPimpDeparted) return;

                // Host before the payphone call completes: anchor only,
                // leave the model alone.
                bool hostBeforeNelsonCall = false;
                // If IsHost throws, hostBeforeNelsonCall stays false and the model is handled as below.
                try { hostBeforeNelsonCall = NetworkHelper.IsHost && !PayphoneQuestStartController.NelsonCallCompleted; } catch { }

                // Anchoring runs before the hostBeforeNelsonCall return, so the host pins the NPC even
                // while the model is left alone.
                EnsureNpcAnchored();

                // Anchoring has already run by this point, so the host still pins the NPC while
                // the model is left alone.
                if (hostBeforeNelsonCall) return;

                // A destroyed Unity object compares equal to null, so a model deleted by the game
                // also lands here.
                if (_modelRoot == null)
                {
                    // Without a successful attach earlier, the setup or client coroutine is still
                    // responsible for the first load and nothing is done here.
                    if (_glbWasAttached)
                    {
                        NPC candidate = CachedGameNpc;
                        if (candidate == null || candidate.gameObject == null)
                        {
                            try { candidate = NPCManager.GetNPC(NpcId); } catch { }
                        }
                        if (candidate != null && candidate.gameObject != null)
                        {
                            BPLog.Debug("[bigpimpin][vis-tick] GLB lost (model destroyed) -> re-attaching to current NPC.");
                            CachedGameNpc = candidate;
                            // Both guards are cleared because the earlier load and attach
                            // completed, and otherwise EnsureModelOnExistingNpc and LoadGlbModel
                            // would refuse to run again.
                            _glbLoadInFlight = false;
                            _clientAttachStarted = false;
                            EnsureModelOnExistingNpc();
                        }
                    }
                    return;
                }


                try
                {
                    _visDiagTimer -= Time.deltaTime;
                    // Debug-only status line, throttled to one every 3 seconds. bigPimpCount
                    // counts registry entries with this ID, which shows duplicated NPC
                    // registrations.
                    if (bigpimpin.Helper.ModConfig.Debug && _visDiagTimer <= 0f)
                    {
                        _visDiagTimer = 3.0f;
                        var smr = _modelRoot.GetComponentInChildren<SkinnedMeshRenderer>(true);
                        int bigPimpCount = 0;
                        try
                        {
                            var registry = NPCManager.NPCRegistry;
                            for (int i = 0; i < registry.Count; i++)
                            {
                                var entry = registry[i];
                                if (entry == null || entry.ID == null) continue;
                                if (entry.ID.ToLower() == NpcId) bigPimpCount++;
                            }
                        }
                        catch { }
                        BPLog.Debug(
                            "[bigpimpin][vis-tick] host=" + NetworkHelper.IsHost
                            + " bigPimpCount=" + bigPimpCount
                            + " modelActive=" + _modelRoot.activeInHierarchy
                            + " smrVisible=" + (smr != null && smr.isVisible)
                            + " bcenter=" + (smr != null ? smr.bounds.center.ToString("F1") : "n/a")
                            + " bsize=" + (smr != null ? smr.bounds.size.ToString("F2") : "n/a")
                            + " glbPos=" + _modelRoot.transform.position.ToString("F1")
                            + " npcPos=" + ((CachedGameNpc != null && CachedGameNpc.gameObject != null)
                                ? CachedGameNpc.transform.position.ToString("F1") : "n/a")
                            + " layer=" + _modelRoot.layer);
                    }
                }
                catch { }

                NPC npc = CachedGameNpc;
                bool parentReactivated = false;
                // An inactive NPC object hides its child model too, so it is turned back on
                // regardless of why it was deactivated.
                if (npc != null && npc.gameObject != null && !npc.gameObject.activeSelf)
                {
                    npc.gameObject.SetActive(true);
                    parentReactivated = true;
                }

                bool modelReactivated = false;
                if (!_modelRoot.activeSelf && _lastVisible)
                {
                    // A model deactivated by other means is turned back on each tick that reaches
                    // this point; one that SetVisible(false) hid stays hidden.
                    _modelRoot.SetActive(true);
                    modelReactivated = true;
                }

                // Rescans only when the model root changed. A new renderer added under the same
                // root later is not in the cached list.
                if (_glbRenderers == null || _glbRenderersRoot != _modelRoot)
                {
                    _glbRenderers = _modelRoot.GetComponentsInChildren<Renderer>(true);
                    _glbRenderersRoot = _modelRoot;
                }
                Renderer[] renderers = _glbRenderers;
                int reEnabled = 0;
                foreach (var r in renderers)
                {
                    if (r == null) continue;
                    // Re-enables renderers that DisableNonModelRenderers or other code switched
                    // off. The whitelist there already skips the model, so this mostly repairs
                    // changes made elsewhere.
                    if (!r.enabled || r.forceRenderingOff)
                    {
                        r.enabled = true;
                        r.forceRenderingOff = false;
                        reEnabled++;
                    }
                }

                // Logs only the first tick that actually had to repair something, and stays silent
                // afterwards.
                if (!_loggedClientVisDiag && (parentReactivated || modelReactivated || reEnabled > 0))
                {

                    _loggedClientVisDiag = true;
                    var diagSmr = _modelRoot.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    string diagStr =
                        "[bigpimpin][client-vis] reasserted Big Pimp GLB on client: "
                        + "parentReactivated=" + parentReactivated
                        + " modelReactivated=" + modelReactivated
                        + " renderersReenabled=" + reEnabled + "/" + renderers.Length
                        + " " + (diagSmr != null
                            ? "smr.isVisible=" + diagSmr.isVisible
                              + " smr.activeInHierarchy=" + diagSmr.gameObject.activeInHierarchy
                              + " layer=" + _modelRoot.layer
                            : "smr=null");
                    BPLog.Debug(diagStr);
                }
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] EnsureClientModelVisible: " + ex.Message);
            }
        }

        /// <summary>
        /// Attach the GLB model to an NPC that already exists, e.g. the
        /// replicated "big_pimp" NPC on a client. Starts the attach coroutine
        /// once; does nothing if the model is already attached.
        /// </summary>
        public static void EnsureModelOnExistingNpc()
        {
            try
            {
                // Does nothing while a model exists or an attach is running. The flag is set
                // before the coroutine starts, so a second call in the same frame is also refused.
                if (_modelRoot != null) return;
                if (_clientAttachStarted) return;
                _clientAttachStarted = true;
                MelonCoroutines.Start(AttachModelToExistingNpcCoroutine());
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] EnsureModelOnExistingNpc: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits for the registered NPC, caches it, loads the GLB under it and then strips foreign
        /// renderers for 30 frames, like the host setup but without disabling the NPC's systems.
        /// </summary>
        private static System.Collections.IEnumerator AttachModelToExistingNpcCoroutine()
        {
            // Wait up to ~15s for the replicate NPC to appear and be ready.
            float t = 0f;
            NPC npc = null;
            // Counts scaled frame time, so the 15-second window follows the game's time scale.
            while (t < 15f)
            {
                try { npc = NPCManager.GetNPC(NpcId); } catch { }
                if (npc != null && npc.gameObject != null)
                {
                    break;
                }
                t += Time.deltaTime;
                yield return null;
            }

            if (npc == null || npc.gameObject == null)
            {
                BPLog.DebugWarn("[bigpimpin][client-vis] replicated big_pimp NPC never became ready — GLB not attached.");
                // Clearing the guard lets a later EnsureModelOnExistingNpc call start a fresh
                // wait.
                _clientAttachStarted = false;
                yield break;
            }

            CachedGameNpc = npc;

            // Another path may have loaded the model while this coroutine was waiting. In that
            // case the cached NPC is updated and nothing is imported.
            if (_modelRoot != null) yield break;

            yield return LoadGlbModel();

            int rc = 0;
            try { if (_modelRoot != null) rc = _modelRoot.GetComponentsInChildren<Renderer>(true).Length; } catch { }
            BPLog.Debug("[bigpimpin][client-vis] LoadGlbModel returned: _modelRoot="
                + (_modelRoot != null) + " renderers=" + rc);
            // Repeats the strip for 30 frames so renderers the game enables right after the attach
            // are hidden again.
            for (int i = 0; i < 30; i++)
            {
                NPC reNpc = null;
                try { reNpc = NPCManager.GetNPC(NpcId); } catch { }
                if (reNpc != null && reNpc.gameObject != null) DisableNonModelRenderers(reNpc.gameObject);
                yield return null;
                reNpc = null;
            }

            BPLog.Debug("[bigpimpin][client-vis] GLB attached to replicated big_pimp NPC on client.");
        }

        /// <summary>
        /// Hide every renderer of the S1 NPC body EXCEPT those under the
        /// bigpimpin GLB child, and deactivate body-like child objects.
        /// </summary>
        private static void DisableNonModelRenderers(GameObject npcRoot)
        {
            // Works in two passes. First it deactivates body-like direct children, then it
            // disables every renderer below the NPC root that is outside the model. Renaming the
            // model away from "BigPimpModel" would make both passes hide it, since that name also
            // contains "Model".
            if (npcRoot == null) return;

            // Named child scan — keep the GLB only, strip the rest.
            for (int i = 0; i < npcRoot.transform.childCount; i++)
            {
                var child = npcRoot.transform.GetChild(i);
                if (child == null) continue;
                if (child.name == "BigPimpModel") continue;
                // A direct child holding an Avatar component anywhere below it stays active, so
                // its scripts keep running. The second pass still switches off its renderers.
                if (child.GetComponentInChildren<ScheduleOne.AvatarFramework.Avatar>(true) != null)
                    continue; // never strip the Avatar child
                string cn = child.name;
                // Only direct children are checked, and the match is a case-sensitive substring
                // test on the child's name.
                if (cn.Contains("Avatar") || cn.Contains("Model") || cn.Contains("Mesh")
                    || cn.Contains("Rig") || cn.Contains("Body") || cn.Contains("Skin")
                    || cn.Contains("Character") || cn.Contains("Renderer"))
                {
                    child.gameObject.SetActive(false);
                }
            }

            // Per-renderer disable, but don't touch anything under the GLB.
            var renderers = npcRoot.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (r == null) continue;
                if (IsInBigPimpModel(r.transform)) continue;
                // Both flags are set. EnsureClientModelVisible and HardenImportedModel undo them
                // only for renderers under the model.
                r.enabled = false;
                r.forceRenderingOff = true;
            }
        }

        /// <summary>
        /// Re-hides the game NPC's own renderers about once a second while
        /// the GLB model is attached.
        /// </summary>
        internal static void EnforceDummyHidden(float dt)
        {
            // The timer is reset before the model check, so even without a model the NPC lookup is
            // attempted at most once per interval.
            _dummyHideTimer -= dt;
            if (_dummyHideTimer > 0f) return;
            _dummyHideTimer = DUMMY_HIDE_INTERVAL;
            if (_modelRoot == null) return;
            try
            {
                NPC npc = CachedGameNpc;
                if (npc == null)
                {
                    // Falls back to the registry only when nothing is cached, and does not store
                    // the result.
                    try { npc = NPCManager.GetNPC(NpcId); } catch { }
                }
                if (npc == null) return;

                GameObject npcRoot = null;
                try { npcRoot = npc.gameObject; } catch { }
                if (npcRoot != null) DisableNonModelRenderers(npcRoot);
            }
            catch { }
        }

        /// <summary>Checks the chain for a "BigPimpModel" ancestor.</summary>
        private static bool IsInBigPimpModel(Transform transform)
        {
            // Walks from the transform itself up to the scene root. Any ancestor with this exact
            // name counts, even outside the NPC.
            Transform t = transform;
            while (t != null)
            {
                if (t.name == "BigPimpModel") return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Compute the largest extent over every SkinnedMeshRenderer's sharedMesh
        /// and every MeshFilter's sharedMesh under the GLB root.
        /// </summary>
        private static Vector3 MeasureModelSize(GameObject root)
        {
            // Returns the per-axis maximum over all meshes, not the size of their combined bounds.
            // It stays zero and a warning is logged if no mesh has a non-zero size.
            Vector3 sz = Vector3.zero;
            bool any = false;

            var skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skinned != null)
            {
                foreach (var r in skinned)
                {
                    if (r == null || r.sharedMesh == null) continue;

                    Vector3 m = r.sharedMesh.bounds.size;
                    float maxAxis = Mathf.Max(m.x, Mathf.Max(m.y, m.z));

                    Vector3 worldSize;
                    // A mesh whose largest axis exceeds 0.5 is taken at its raw size and its
                    // transform scale is ignored. A smaller one is multiplied by its full lossy
                    // scale. Example: a 0.02-unit mesh under a 100× scaled parent measures 2.
                    if (maxAxis > 0.5f)
                    {
                        // Mesh bounds are already of plausible size; use them directly.
                        worldSize = m;
                    }
                    else
                    {
                        Vector3 ls = ComputeLossyScale(r.transform);
                        worldSize = new Vector3(
                            m.x * Mathf.Abs(ls.x),
                            m.y * Mathf.Abs(ls.y),
                            m.z * Mathf.Abs(ls.z));
                    }

                    // Skips sizes whose squared length is at most 1e-6, that is, shorter than
                    // about 0.001.
                    if (Vector3.Dot(worldSize, worldSize) <= 0.000001f) continue;
                    sz = Vector3.Max(sz, worldSize);
                    any = true;
                }
            }

            var filters = root.GetComponentsInChildren<MeshFilter>(true);
            if (filters != null)
            {
                foreach (var f in filters)
                {
                    if (f == null || f.sharedMesh == null) continue;
                    // Mesh filters are always multiplied by the full lossy scale, without the 0.5
                    // threshold used for skinned meshes.
                    var ls = ComputeLossyScale(f.transform);
                    var worldSize = new Vector3(
                        f.sharedMesh.bounds.size.x * Mathf.Abs(ls.x),
                        f.sharedMesh.bounds.size.y * Mathf.Abs(ls.y),
                        f.sharedMesh.bounds.size.z * Mathf.Abs(ls.z));
                    if (Vector3.Dot(worldSize, worldSize) <= 0.000001f) continue;
                    sz = Vector3.Max(sz, worldSize);
                    any = true;
                }
            }

            if (!any) BPLog.DebugWarn("[bigpimpin] MeasureModelSize: no valid mesh bounds found");
            else BPLog.Debug(
                $"[bigpimpin] MeasureModelSize = ({sz.x:F4},{sz.y:F4},{sz.z:F4})m, maxAxis={Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z)):F4}m");
            return sz;
        }

        /// <summary>
        /// Unscaled GLB-internal bbox measurement for the auto-scale.
        /// Uses each SkinnedMeshRenderer's localBounds (falling back to
        /// sharedMesh.bounds when localBounds is near zero) and each
        /// MeshFilter's mesh bounds, scaled relative to the model root.
        /// </summary>
        private static Vector3 MeasureGlbSize(GameObject root)
        {
            // Measures in the model root's own space: each mesh size is multiplied by the scales
            // between it and the root, excluding the root's own scale. This makes the result
            // independent of the auto-scale applied afterwards.
            Vector3 sz = Vector3.zero;
            var skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skinned != null)
            {
                foreach (var s in skinned)
                {
                    if (s == null) continue;
                    Vector3 ls = s.localBounds.size;
                    // The fallback applies when localBounds has a length of 0.01 or less. Meshes
                    // that are still that small after the fallback are skipped.
                    if (ls.sqrMagnitude <= 0.0001f && s.sharedMesh != null)
                        ls = s.sharedMesh.bounds.size;
                    if (ls.sqrMagnitude <= 0.0001f) continue;
                    Vector3 rel = ComputeScaleRelativeTo(s.transform, root.transform);
                    ls = new Vector3(ls.x * Mathf.Abs(rel.x), ls.y * Mathf.Abs(rel.y), ls.z * Mathf.Abs(rel.z));
                    sz = Vector3.Max(sz, ls);
                }
            }
            var filters = root.GetComponentsInChildren<MeshFilter>(true);
            if (filters != null)
            {
                foreach (var f in filters)
                {
                    if (f == null || f.sharedMesh == null) continue;
                    Vector3 ls = f.sharedMesh.bounds.size;
                    Vector3 rel = ComputeScaleRelativeTo(f.transform, root.transform);
                    sz = Vector3.Max(sz, new Vector3(
                        ls.x * Mathf.Abs(rel.x),
                        ls.y * Mathf.Abs(rel.y),
                        ls.z * Mathf.Abs(rel.z)));
                }
            }
            return sz;
        }

        /// <summary>
        /// Multiplies localScale from the child up to, but not including, root. If root is not an
        /// ancestor, the walk ends at the scene root and yields the full lossy scale.
        /// </summary>
        private static Vector3 ComputeScaleRelativeTo(Transform child, Transform root)
        {
            Vector3 s = Vector3.one;
            Transform t = child;
            while (t != null && t != root)
            {
                s = new Vector3(s.x * t.localScale.x, s.y * t.localScale.y, s.z * t.localScale.z);
                t = t.parent;
            }
            return s;
        }

        /// <summary>Compute the full lossy scale of a transform by walking parents.</summary>
        private static Vector3 ComputeLossyScale(Transform t)
        {
            // A component-wise product of local scales that ignores rotation. It differs from
            // Unity's lossyScale when rotated parents are scaled non-uniformly.
            Vector3 s = Vector3.one;
            while (t != null)
            {
                s = new Vector3(s.x * t.localScale.x, s.y * t.localScale.y, s.z * t.localScale.z);
                t = t.parent;
            }
            return s;
        }

        /// <summary>Legacy-path bounds rescale for ancestor-scaled meshes.</summary>
        private static void FixSkinnedMeshBounds(GameObject root)
        {
            // Every skinned renderer is switched to updateWhenOffscreen. Its bounds are rescaled
            // only when the mesh bounds exceed 50 on some axis and the renderer's scale is at
            // least 5 times the root's on some axis.
            var skinned = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skinned == null) return;

            foreach (var r in skinned)
            {
                if (r == null) continue;
                r.updateWhenOffscreen = true;

                var mesh = r.sharedMesh;
                if (mesh == null) continue;

                Bounds local = r.localBounds;
                float localMax = Mathf.Max(local.size.x, Mathf.Max(local.size.y, local.size.z));
                Bounds wb = mesh.bounds;
                float wbMax = Mathf.Max(wb.size.x, Mathf.Max(wb.size.y, wb.size.z));
                // Bounds of 50 or less on every axis are left untouched.
                if (wbMax <= 50f) continue;

                Vector3 rendererLossy = ComputeLossyScale(r.transform);
                Vector3 rootLossy = ComputeLossyScale(root.transform);

                // A near-zero root scale is treated as 1 to avoid dividing by it, and then the
                // renderer's lossy scale is used as the ratio.
                float ratioX = Mathf.Abs(rootLossy.x) > 0.001f ? rendererLossy.x / rootLossy.x : rendererLossy.x;
                float ratioY = Mathf.Abs(rootLossy.y) > 0.001f ? rendererLossy.y / rootLossy.y : rendererLossy.y;
                float ratioZ = Mathf.Abs(rootLossy.z) > 0.001f ? rendererLossy.z / rootLossy.z : rendererLossy.z;

                if (Mathf.Abs(ratioX) < 5f && Mathf.Abs(ratioY) < 5f && Mathf.Abs(ratioZ) < 5f) continue;

                // Example: mesh bounds 180 high with a renderer-to-root ratio of 100 on every axis
                // become 1.8 high, with the center divided by the same ratio.
                Vector3 c = new Vector3(wb.center.x / ratioX, wb.center.y / ratioY, wb.center.z / ratioZ);
                Vector3 sz = new Vector3(
                    wb.size.x / Mathf.Abs(ratioX),
                    wb.size.y / Mathf.Abs(ratioY),
                    wb.size.z / Mathf.Abs(ratioZ));

                mesh.bounds = new Bounds(c, sz);
                // Writes the new bounds into the shared mesh too, so every renderer using that
                // mesh sees them.
                r.localBounds = mesh.bounds;
                BPLog.Debug($"[bigpimpin] Bounds rescaled: ({wb.size.x:F1},{wb.size.y:F1},{wb.size.z:F1}) → ({sz.x:F2},{sz.y:F2},{sz.z:F2})");
            }
        }

        /// <summary>
        /// Makes every imported renderer render: enabled, active, casting and receiving shadows,
        /// and with materials forced opaque and double-sided on URP Lit. It then clamps implausible
        /// skinned-mesh bounds. It runs after FixSkinnedMeshBounds, so whatever that pass left out
        /// of range is replaced here.
        /// </summary>
        private static void HardenImportedModel(GameObject root)
        {

            if (root == null) return;

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                if (renderer == null) continue;

                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                renderer.gameObject.SetActive(true);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;

                var skinned = renderer as SkinnedMeshRenderer;
                if (skinned != null) skinned.updateWhenOffscreen = true;

                try
                {
                    // Renderer.materials returns per-renderer material instances, so these edits
                    // do not change materials shared with other objects.
                    var mats = renderer.materials;
                    if (mats == null) continue;

                    for (int i = 0; i < mats.Length; i++)
                    {
                        var m = mats[i];
                        if (m == null) continue;

                        // Force every material onto the URP lit shader as an
                        // opaque, double-sided, fully alpha surface.
                        var urpShader = Shader.Find("Universal Render Pipeline/Lit");
                        // If the URP Lit shader cannot be found, the original shader is kept and
                        // the property and keyword changes still apply to it.
                        if (urpShader != null && m.shader != urpShader)
                            m.shader = urpShader;

                        m.SetFloat("_Surface", 0f);       // 0 = opaque
                        m.SetFloat("_ZWrite", 1f);         // depth-write on
                        m.SetInt("_SrcBlend", 1);          // One
                        m.SetInt("_DstBlend", 0);          // Zero
                        m.SetFloat("_Cull", 0f);           // no back-face culling
                        m.renderQueue = 2000;              // opaque queue
                        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                        m.DisableKeyword("_ALPHATEST_ON");
                        m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                        // Alpha is forced to 1 on both common color properties, so texture alpha
                        // no longer makes parts transparent or cut out.
                        if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0f);

                        if (m.HasProperty("_BaseColor"))
                        {
                            Color c = m.GetColor("_BaseColor");
                            c.a = 1f;
                            m.SetColor("_BaseColor", c);
                        }
                        if (m.HasProperty("_Color"))
                        {
                            Color c = m.GetColor("_Color");
                            c.a = 1f;
                            m.SetColor("_Color", c);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    BPLog.DebugWarn("[bigpimpin] HardenImportedModel material error (non-fatal): " + ex.Message);
                }
            }

            var skinnedRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (var skin in skinnedRenderers)
            {
                if (skin == null) continue;
                skin.enabled = true;
                skin.forceRenderingOff = false;
                skin.updateWhenOffscreen = true;

                var mesh = skin.sharedMesh;
                if (mesh == null) continue;

                Bounds wb = mesh.bounds;
                float wbMax = Mathf.Max(wb.size.x, Mathf.Max(wb.size.y, wb.size.z));
                // Bounds with a largest axis under 0.25 or over 50 are replaced by a 4-unit box
                // centered 1 unit up. Example: 0.1 or 120 is replaced, while 1.8 is kept.
                if (wbMax < 0.25f || wbMax > 50f)
                {
                    wb = new Bounds(new Vector3(0f, 1.0f, 0f), new Vector3(4f, 4f, 4f));
                    mesh.bounds = wb;
                }

                // localBounds is written even when the mesh bounds were kept, so renderer and mesh
                // agree afterwards.
                skin.localBounds = wb;
                skin.sharedMesh = mesh;
            }
        }

        /// <summary>
        /// Resolve the live game-level NPC: the cached one, else the one
        /// registered under <see cref="NpcId"/>, else the component on this
        /// instance's GameObject.
        /// </summary>
        public static NPC ResolveGameNpc()
        {
            // The cache is returned without checking that its object still exists. Lookup results
            // from the other paths are cached for later calls.
            if (CachedGameNpc != null) return CachedGameNpc;
            try
            {
                var npc = NPCManager.GetNPC(NpcId);
                if (npc != null) { CachedGameNpc = npc; return npc; }
            }
            catch { }
            try
            {
                if (Instance != null && Instance.gameObject != null)
                {
                    var raw = Instance.gameObject.GetComponent<NPC>();
                    if (raw != null) { CachedGameNpc = raw; return raw; }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Writes the sprite into the live NPC's appearance data and the wrapper Icon, then
        /// refreshes messaging icons. It returns quietly when no sprite or NPC is available.
        /// </summary>
        public static void TrySetMugshot()
        {
            try
            {
                var sprite = LoadCachedIconSprite();
                if (sprite == null) return;

                // Set NPCData.Appearance.Mugshot directly through the live NPC.
                var npc = ResolveGameNpc();
                if (npc == null) return;

                // Throws if NPCData or Appearance is null. The exception is caught below and only
                // logged.
                npc.NPCData.Appearance.Mugshot = sprite;
                if (Instance != null) Instance.Icon = sprite;

                if (Instance != null) Instance.RefreshMessagingIcons();
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] Mugshot failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-apply the custom icon to this NPC and the live game NPC's
        /// mugshot before refreshing the messaging icons.
        /// </summary>
        public void RefreshMessagingIcons()
        {
            try
            {
                var sprite = LoadCachedIconSprite();
                if (sprite != null)
                {
                    Icon = sprite;
                    var npc = ResolveGameNpc();
                    if (npc != null)
                        npc.NPCData.Appearance.Mugshot = sprite;
                }
                base.RefreshMessagingIcons();
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] RefreshMessagingIcons: " + ex.Message);
            }
        }

        internal static Sprite GetCachedIconSprite() => LoadCachedIconSprite();

        private static Sprite LoadCachedIconSprite()
        {
            // Once loaded, the sprite is returned from cache. After a failed load every call
            // retries the resource lookup.
            if (_cachedIconSprite != null) return _cachedIconSprite;
            try
            {
                var texture = LoadEmbeddedTexture("bigpimpin.assets.icon.png");
                if (texture == null)
                {
                    BPLog.DebugWarn("[bigpimpin] icon.png not found");
                    return null;
                }
                // Both texture and sprite are kept across scene loads, so the cache stays valid
                // after a scene change.
                Object.DontDestroyOnLoad(texture);
                _cachedIconTexture = texture;
                // Uses the whole texture, a centered pivot and 100 pixels per unit.
                _cachedIconSprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f);
                Object.DontDestroyOnLoad(_cachedIconSprite);
                return _cachedIconSprite;
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] LoadCachedIconSprite: " + ex.Message);
                return null;
            }
        }

        private static Texture2D LoadEmbeddedTexture(string resourcePath)
        {
            try
            {
                // The resource name is case-sensitive and must match the embedded manifest name
                // exactly. A missing resource gives a null stream and a null result.
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(resourcePath))
                {
                    if (stream == null) return null;
                    byte[] bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    // The 2×2 size is only a placeholder. LoadImage resizes the texture to the
                    // decoded PNG, and a decode failure returns null.
                    var tex = new Texture2D(2, 2);
                    return ImageConversion.LoadImage(tex, bytes) ? tex : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Set while a GLB import is running, so only one runs at a time.
        /// </summary>
        private static bool _glbLoadInFlight;
        /// <summary>
        /// One-shot diagnostic flag for the client visibility log. Set to
        /// true by the first EnsureClientModelVisible tick that actually
        /// reactivated a disabled parent or re-enabled a force-disabled
        /// Renderer under _modelRoot. Subsequent ticks stay silent.
        /// </summary>
        private static bool _loggedClientVisDiag;

        /// <summary>
        /// Tracks whether we've actually attached a GLB at least once.
        /// Used by <see cref="EnsureClientModelVisible"/> to notice when the
        /// model root has been destroyed and re-load it.
        /// </summary>
        private static bool _glbWasAttached;

        /// <summary>
        /// Load bigpimpin.glb and attach it to the NPC transform.
        /// That is the ONLY model the NPC uses.
        /// </summary>
        private static System.Collections.IEnumerator LoadGlbModel()
        {
            // Returns without work if a model exists or an import is running. Every early exit
            // after the flag is set clears _glbLoadInFlight, so a later call can try again.
            if (_modelRoot != null) yield break;

            if (_glbLoadInFlight) yield break;
            _glbLoadInFlight = true;

            // Use the cached NPC; fall back to NPCManager.GetNPC("big_pimp")
            // if the cache is empty.
            NPC npc = CachedGameNpc;
            if (npc == null)
            {
                try { npc = NPCManager.GetNPC(NpcId); } catch { }
            }
            if (npc == null) { _glbLoadInFlight = false; yield break; }

            var data = bigpimpin.UI.GlbAssetProvider.LoadGLB(
                "bigpimpin.assets.bigpimpin.glb");
            if (data == null)
            {
                BPLog.DebugWarn("[bigpimpin] bigpimpin.glb not found — NPC has no model");
                _glbLoadInFlight = false;
                yield break;
            }

            GameObject modelRoot = null;
            try
            {
                // The root is named "BigPimpModel", and DisableNonModelRenderers, IsInBigPimpModel
                // and the 180° turn below depend on that name and on this root.
                modelRoot = new GltfImporter()
                    .ImportAnimations(true)
                    .ImportSkins(true)
                    .SetName("BigPimpModel")
                    .Load(data);
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] GLB import failed: " + ex.Message);
                _glbLoadInFlight = false;
                yield break;
            }
            if (modelRoot == null)
            {
                BPLog.DebugWarn("[bigpimpin] GLB import returned null");
                _glbLoadInFlight = false;
                yield break;
            }

            // Parents in local space and then resets the pose. The model is turned 180° about Y to
            // face the NPC's forward direction, and scaling starts from 1.
            modelRoot.transform.SetParent(npc.transform, false);
            modelRoot.transform.localPosition = Vector3.zero;
            modelRoot.transform.localRotation = Quaternion.Euler(
                0f, 180f, 0f);
            modelRoot.transform.localScale = Vector3.one;
            modelRoot.SetActive(true);

            _modelRoot = modelRoot;
            _glbLoadInFlight = false;
            // Recorded so EnsureClientModelVisible can tell a destroyed model from one that was
            // never loaded.
            _glbWasAttached = true;

            // Apply any visibility request that arrived while the GLB
            // was still loading.
            try
            {
                // Applied as soon as _modelRoot is set, before scaling and hardening. A queued
                // hide deactivates the root while the remaining steps still run on the inactive
                // model.
                if (_pendingVisibility.HasValue)
                {
                    bool pendingVisible = _pendingVisibility.Value;
                    _pendingVisibility = null;
                    BPLog.Debug($"[bigpimpin] BigPimp model ready — applying pending visibility={pendingVisible}");
                    SetVisible(pendingVisible);
                }
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] BigPimp pending-visibility apply failed: " + ex.Message);
            }

            try
            {
                Vector3 size = MeasureGlbSize(modelRoot);
                float maxDim = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                // Scales the largest measured axis to 1.9 units. Example: a model 95 units tall
                // gets 1.9/95 = 0.02, while one already 1.9 tall keeps 1. A size of 0.0001 or less
                // keeps scale 1.
                if (maxDim > 0.0001f)
                {
                    float autoScale = 1.9f / maxDim;
                    var rootScale = modelRoot.transform.localScale;
                    modelRoot.transform.localScale = rootScale * autoScale;
                    BPLog.Debug($"[bigpimpin] GLB auto-scale: ref={maxDim:F4}m (ByMaxAxis), autoScale={autoScale:F4}, "
                        + $"rootScale=({rootScale.x:F2},{rootScale.y:F2},{rootScale.z:F2}), "
                        + $"finalScale={modelRoot.transform.localScale.x:F4}");
                }
                else
                {
                    BPLog.DebugWarn("[bigpimpin] GLB model size 0 — keeping scale 1");
                }
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] Auto-scale error (non-fatal): " + ex.Message);
            }

            // Runs after the auto-scale, so the renderer-to-root ratio it uses reflects the new
            // root scale.
            try { FixSkinnedMeshBounds(modelRoot); }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] Bounds fix error (non-fatal): " + ex.Message);
            }

            HardenImportedModel(modelRoot);

            // Copy the NPC root's layer onto the GLB and every GLB transform.
            try
            {
                // Every model object, including the capsule collider added to the root below, ends
                // up on the NPC root's layer.
                int holderLayer = npc.gameObject.layer;
                modelRoot.layer = holderLayer;
                var tfs = modelRoot.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < tfs.Length; i++) tfs[i].gameObject.layer = holderLayer;
                BPLog.Debug($"[bigpimpin] GLB layer set to {holderLayer} ({LayerMask.LayerToName(holderLayer)})");
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] Layer-copy error (non-fatal): " + ex.Message);
            }

            // Hide S1's default avatar renderers so the Pimp model is the only
            // rendered mesh.
            DisableNonModelRenderers(npc.gameObject);

            // CapsuleCollider on the model root, sized in world units by
            // dividing through the root's scale.
            try
            {
                // The collider lives on the scaled root, so its sizes are divided by the root
                // scale. With scale 0.02 the stored values are 45, 15 and 90, which come out as
                // 0.9, 0.3 and 1.8 in the NPC's space. Only the X scale is used, which matches the
                // uniform auto-scale.
                float rootScaleX = modelRoot.transform.localScale.x;
                if (rootScaleX < 0.0001f) rootScaleX = 1f;
                var cap = modelRoot.AddComponent<CapsuleCollider>();
                cap.center = new Vector3(0f, 0.9f / rootScaleX, 0f);
                cap.radius = 0.30f / rootScaleX;
                cap.height = 1.8f / rootScaleX;
            }
            catch (System.Exception ex)
            {
                BPLog.DebugWarn("[bigpimpin] Collider error (non-fatal): " + ex.Message);
            }

            int renderers = modelRoot.GetComponentsInChildren<Renderer>(true).Length;
            var skinnedCheck = modelRoot.GetComponentInChildren<SkinnedMeshRenderer>(true);
            BPLog.Debug($"[bigpimpin] GLB attached: {renderers} renderers, skinned={skinnedCheck != null}, pos=({npc.transform.position.x:F1},{npc.transform.position.y:F1},{npc.transform.position.z:F1})");

            // Loop every imported animation clip so the model idles.
            Animation[] anims = modelRoot.GetComponentsInChildren<Animation>(true);
            // Only each Animation component's default clip is looped and started. Other clips on
            // the same component stay unplayed, and without any Animation the model keeps its bind
            // pose.
            if (anims != null && anims.Length > 0)
            {
                foreach (Animation anim in anims)
                {
                    if (anim == null) continue;
                    anim.playAutomatically = true;
                    if (anim.clip != null)
                    {
                        anim.wrapMode = WrapMode.Loop;
                        anim.clip.wrapMode = WrapMode.Loop;
                        anim.Play(anim.clip.name);
                        BPLog.Debug("[bigpimpin] GLB animation playing: " + anim.clip.name);
                    }
                }
            }
            else
            {
                BPLog.DebugWarn("[bigpimpin] GLB hat keine Animation — T-Pose");
            }

            BPLog.Debug("[bigpimpin] GLB model attached to Big Pimp NPC");

            // Diagnostic log of the visibility-critical state of the
            // attached model.
            try
            {
                // Debug snapshot: whether the skinned mesh is visible, its bounds, whether its
                // root bone lies under the model, the shader in use, and whether the registry
                // still returns the NPC the model was attached to.
                var diagSmr = _modelRoot.GetComponentInChildren<SkinnedMeshRenderer>(true);
                NPC diagNpc = null;
                try { diagNpc = NPCManager.GetNPC(NpcId); } catch { }
                bool sameAsCached = diagNpc != null && npc != null
                    && diagNpc.gameObject == npc.gameObject;
                BPLog.Debug($"[bigpimpin][vis-diag] modelActive={_modelRoot.activeInHierarchy} "
                    + $"smrVisible={(diagSmr != null && diagSmr.isVisible)} "
                    + $"bounds={(diagSmr != null ? diagSmr.bounds.size.ToString("F2") : "n/a")} "
                    + $"rootBone={(diagSmr != null && diagSmr.rootBone != null ? diagSmr.rootBone.name : "null")} "
                    + $"bonesUnderModel={(diagSmr != null && diagSmr.rootBone != null && diagSmr.rootBone.IsChildOf(_modelRoot.transform))} "
                    + $"mat={(diagSmr != null && diagSmr.sharedMaterial != null && diagSmr.sharedMaterial.shader != null ? diagSmr.sharedMaterial.shader.name : "null")} "
                    + $"glbPos={_modelRoot.transform.position.ToString("F1")} "
                    + $"getNpcSameAsCached={sameAsCached}");
            }
            catch { }


            // Apply the rave mod's visibility state, if it is loaded.
            try { BigPimpNPC.ApplyVisibilityFromRaveState(); }
            catch { }

        }
    }
}
