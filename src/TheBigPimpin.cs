[assembly: MelonLoader.MelonInfo(typeof(bigpimpin.bigpimpinMod), "BigPimpin", "1.0.0", "bigpimpin")]

namespace bigpimpin;

using Clients;
using NPC;
using System;
using System.Collections;
using HarmonyLib;
using ScheduleOne.DevUtilities;
using ScheduleOne.GameTime;
using ScheduleOne.NPCs;
using MelonLoader;
using UnityEngine;
using Brothel;
using Helper;
using Messaging;
using Products;
using Net;
using World;

/// <summary>
/// bigpimpin - Manage prostitutes, the phat cash flows.
/// Big Pimp runs a Midnight Suites brothel; the player buys in, stocks escorts and earns daily payouts.
/// </summary>
public class bigpimpinMod : MelonMod
{
    /// <summary>
    /// Set once TryInitializeData finishes every step; until then it reruns each frame.
    /// </summary>
    private bool _dataInitialized = false;
    private bool _npcSpawned = false;
    private bool _nativeRegistryReady = false;   // true after deliveries + products are registered
    private float _nativeRegistryTimer = 0f;
    /// <summary>
    /// Seconds between TryInitNativeRegistry attempts. The timer starts at 0, so the first attempt
    /// runs at once.
    /// </summary>
    private const float NATIVE_REGISTRY_INTERVAL = 1.5f;
    private bool _inMainScene = false;
    /// <summary>
    /// -1 means no day is seen yet. The first day read after a scene load becomes the baseline and
    /// pays nothing.
    /// </summary>
    private int _lastPayoutDay = -1;
    private const string MAIN_SCENE_NAME = "Main";

    private float _startupTimer = 0f;
    /// <summary>
    /// Seconds counted only while in Main. A failed TrySpawnNPC sets the count back to 0, so
    /// retries come every 3 s.
    /// </summary>
    private const float NPC_SPAWN_DELAY = 3f;
    private float _saveDataRefreshTimer = 0f;
    /// <summary>
    /// The timer starts at 0, so the first push happens on the first Main frame, then every 2.5 s.
    /// </summary>
    private const float SAVE_DATA_REFRESH_INTERVAL = 2.5f;

    public override void OnInitializeMelon()
    {
        ModConfig.Initialize();
        // Every override checks ModEnabled first, so a disabled mod does no per-scene or per-frame
        // work.
        if (!ModConfig.ModEnabled)
        {
            MelonLogger.Msg("[bigpimpin] Mod disabled via MelonPreferences (BigPimpin.Mod=false). Skipping init.");
            return;
        }

        TryRegisterIl2Cpp(typeof(BigPimpinCompassController));
        TryRegisterIl2Cpp(typeof(BrothelMapMarker));
    }


    private static void TryRegisterIl2Cpp(Type t)
    {
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        if (!ModConfig.ModEnabled) return;

        // Exact, case-sensitive match. Any other scene name counts as leaving Main.
        _inMainScene = string.Equals(sceneName, MAIN_SCENE_NAME, StringComparison.Ordinal);
        // Cleared on every scene load, in or out of Main, so reloading never triggers a catch-up
        // payout.
        _lastPayoutDay = -1;

        if (!_inMainScene)
        {
            // Left Main (back to menu): reset the per-session flags so everything
            // is set up again when the player re-enters.
            _nativeRegistryReady = false;
            _nativeRegistryTimer = 0f;
            _npcSpawned = false;
            _startupTimer = 0f;
            try
            {
                BrothelMusicController.Cleanup();
            }
            catch { }
        }
        else
        {
            // Entered Main: refresh markers / NPC attachments / state caches.
            try { NPC.EscortNPCRegistry.ResetForSceneReload(); } catch (System.Exception) { }
            try { Brothel.EscortStockManager.ResetTickClock(); } catch { }
            try { World.EscortCokeDeadDropMonitor.ResetForSceneReload(); } catch { }
            try { Helper.PayphoneQuestStartController.ResetForSceneReload(); } catch { }
            try { NPC.EscortLocationDisplayController.HideAll(); } catch { }
            try { NPC.EscortDealerCollectHook.ResetForSceneReload(); } catch { }
            try { NPC.EscortMobileInventoryHook.ResetForSceneReload(); } catch { }
            try { Clients.EscortAutoHandoverWatcher.ResetForSceneReload(); } catch { }
            try { Helper.BigPimpinIntro.ResetQuestInstanceFlag(); } catch { }
            try { World.WorldPositions.ResetDeadDropCache(); } catch { }
            // Registrations are reasserted before TryEnsureAll runs against them.
            try { World.BrothelDeliveryLocations.ReassertRegistrations(); } catch { }
            try { World.BrothelDeliveryLocations.TryEnsureAll(); } catch { }
            try { Helper.EscortRoamingPOI.ResetForSceneReload(); } catch { }
            try { Helper.EscortRoamingController.ResetForSceneReload(); } catch { }
            try { Helper.EscortCityRoamingPOI.ResetForSceneReload(); } catch { }
            try { Helper.EscortTracker.ResetForSceneReload(); } catch { }
            try { Helper.EscortMugshotEnforcer.ResetForSceneReload(); } catch { }
            try { Helper.EscortShowroomReveal.ResetForSceneReload(); } catch { }
            try { Helper.PimpProgressionManager.ResetNetworkSeed(); } catch { }
            try { Helper.PimpFlowNetSync.ResetEarnedBaseline(); } catch { }
            try { Helper.StashNetSync.Reset(); } catch { }
            try { Helper.PunchNetSync.Reset(); } catch { }
            try { Helper.BigPimpMapPoiController.ResetForSceneReload(); } catch { }
            try { BigPimpMessaging.Initialize(); } catch { }
            try { Helper.WorldPoiScanner.ResetForSceneReload(); } catch { }
            try { NPC.EscortSmokingBootstrap.ResetForSceneReload(); } catch { }
            try { NPC.EscortSmokingBootstrap.EnsureStarted(); } catch { }
            try
            {
                BrothelMusicController.OnSceneLoaded();
            }
            catch { }

            // delay until all POIs are updated...
            MelonCoroutines.Start(DelayedApplyInitialRevealGate());


            // The delayed passes run at 2 s, 5 s and 6 s. The leverage re-apply comes after the
            // world POI scan.
            MelonCoroutines.Start(DelayedScanWorldPois());

            MelonCoroutines.Start(DelayedReapplyLeverage());
        }
    }

    // Coroutine so we wait for the POIs to be established ...otherwise lots of initialiasation errors pop up
    private static IEnumerator DelayedApplyInitialRevealGate()
    {
        // Wait two real seconds so the reset calls above have run and the
        // scene has reached gameplay.
        yield return new WaitForSeconds(2f);
        try { Helper.EscortShowroomReveal.ApplyInitialGlbVisibility(); } catch { }
    }
    // Wait for the new scene's POIs to spawn and then try to scan World POIs
    private static IEnumerator DelayedScanWorldPois()
    {
        yield return new WaitForSeconds(5f);
        try { Helper.WorldPoiScanner.Scan(); } catch { }
        // The roaming POIs are reset a second time, after the scan, on top of the reset done at
        // scene entry.
        try { Helper.EscortRoamingPOI.ResetForSceneReload(); } catch { }
        try { Helper.EscortCityRoamingPOI.ResetForSceneReload(); } catch { }
    }

    // Brothel-leverage re-apply: after the scene POIs settle, re-push any active
    // blackmail leverage.
    private static IEnumerator DelayedReapplyLeverage()
    {
        yield return new WaitForSeconds(6f);
        try { Patches.BlackmailRewardPatches.ReapplyActiveLeverage(); } catch { }
    }
    // ===================================================================
    #region save/load operations
    // ================ RESET ALL HOOKERS ====================
    // Queued from the pause menu; consumed here on the next safe frame.
    // Resets punch stats and pimp progression, refreshes the escort display,
    // pushes the save data and sends a message from Big Pimp.
    //
    // Host/SP only: a client's request just clears its own queue flag.
    private static void PerformResetAllHookers()
    {
        // The request flag is cleared before the host check, so a client's request is dropped
        // instead of firing again every frame.
        try { ModConfig.ClearResetAllHookers(); } catch { }
        try { if (!NetworkHelper.IsHost) return; } catch { }   // host/SP only

        try { EscortStockManager.ResetAllPunchStats(); } catch { }
        try { PimpProgressionManager.ResetProgress(); } catch { }
        try { EscortLocationDisplayController.Refresh(); } catch { }
        // Persist all of it to the host save right away.
        try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
        // The message is sent only after progression is reset and pushed into the save data.
        try { BigPimpMessaging.SendPimpMessageExternal("Aight, clean slate. All the hoes reset, and I'm back at my spot behind the tattoo joint. Let's run it again."); } catch { }
        try { BPLog.Trace("pimp", "Reset All Hookers executed (matrix + progression reset, big pimp returned)."); } catch { }
    }

    #endregion
    // ================ OnUpdate() =============================
    // Main update loop
    public override void OnUpdate()
    {
        if (!ModConfig.ModEnabled) return;

        // Network ticking runs before data init and outside Main as well.
        try { ModNet.Tick(Time.deltaTime); } catch { }

        // Try to initialize game data until it succeeds
        if (!_dataInitialized)
        {
            // Retried every frame until every init step succeeds.
            TryInitializeData();

        }
        else
        {
            // Execute tick-based logic safely on the main thread
            if (!_inMainScene) return;

            // This call has no try, and neither do the few like it below. An exception here ends
            // this frame's update before the later steps.
            BrothelManager.Update(Time.deltaTime);

            try { BrothelMusicController.Update(Time.deltaTime); } catch { }

            EscortContractService.Update(Time.deltaTime);

            EscortLocationDisplayController.Update(Time.deltaTime);

            EscortAutoHandoverWatcher.Update(Time.deltaTime);

            Helper.PayphoneQuestStartController.Update(Time.deltaTime);
            try { Helper.IntroNetSync.Tick(Time.deltaTime); } catch { }
            try { Helper.PimpFlowNetSync.Tick(Time.deltaTime); } catch { }
            try { Helper.StashNetSync.Tick(Time.deltaTime); } catch { }
            try { Helper.PunchNetSync.Tick(Time.deltaTime); } catch { }
            BigPimpMessaging.Update();

            // Keep Big Pimp NPC anchored and visible
            try
            {
                // Stays false if the multiplayer query throws.
                bool isMultiplayer = false;
                try { isMultiplayer = Net.ModNet.IsMultiplayer; } catch { }
                // Clients and any multiplayer session keep the client model visible;
                // the single-player host keeps the NPC anchored.
                if (!NetworkHelper.IsHost || isMultiplayer)
                {
                    BigPimpNPC.EnsureClientModelVisible();
                }
                else
                {
                    BigPimpNPC.EnsureNpcAnchored();
                }
            }
            catch { }

            // Keep the placeholder hidden every frame.
            try { BigPimpNPC.EnforceDummyHidden(Time.deltaTime); } catch { }
            // Meet-pimp audio.
            try { Helper.MeetPimpAudioController.Update(Time.deltaTime); } catch { }

            // Update big-pimp map POI transform (without recreating the marker)
            try { Helper.BigPimpMapPoiController.Update(Time.deltaTime); } catch { }

            // Periodic restore watchdog for scripted customers across Midnight Suites.
            try { Patches.EscortContractPatches.TickCustomerRestoreWatchdog(Time.deltaTime); } catch { }

            // Reset-all-hookers: consumed here on a real frame.
            try { if (ModConfig.ResetAllHookersRequested) PerformResetAllHookers(); } catch { }
            // Escorts wandering the map.
            try { Helper.EscortRoamingController.Update(Time.deltaTime); } catch { }
            try { Helper.EscortTracker.Update(Time.deltaTime); } catch { }
            try { Helper.EscortMugshotEnforcer.Update(Time.deltaTime); } catch { }

            // Stock reminders and stock tick
            try { Helper.EscortStockReminders.EnsureWired(); } catch { }
            try { EscortStockManager.Tick(); } catch { }

            // Daily payout trigger (once per in-game day)
            try
            {
                var tm = NetworkSingleton<TimeManager>.Instance;
                if (tm != null)
                {
                    int day = tm.ElapsedDays;
                    // Called every frame with the current day, including the baseline frame,
                    // before the payout check.
                    BlackmailManager.TickWeeklyTithe(day);
                    if (_lastPayoutDay < 0)
                    {
                        // Baseline on first seen day; never pay retroactively (install day).
                        _lastPayoutDay = day;
                    }
                    else if (day > _lastPayoutDay)
                    {
                        // Updated before the payout, so a payout that throws is not retried for
                        // that day.
                        _lastPayoutDay = day;
                        try { DailyPayoutManager.OnDayEnded(); } catch { }
                    }
                }
            }
            catch { }

            // Watch the DeadDrop for coke baggies.
            try { World.EscortCokeDeadDropMonitor.Tick(); }
            catch { }

            // Hand mission/dump drops over after the vanilla collect sequence...
            // The stash listener is added first, so it still sees pending cash and leaves the
            // collect listener to take it.
            try { NPC.EscortMobileInventoryHook.Tick(); } catch { }
            try { NPC.EscortDealerCollectHook.Tick(); } catch { }
            try { NPC.EscortInventoryManager.TickDrainStashCoke(Time.deltaTime); } catch { }

            // Ready only when delivery locations are ensured and at least one product is
            // registered.
            if (!_nativeRegistryReady) TryInitNativeRegistry();

            if (!_npcSpawned)
            {
                _startupTimer += Time.deltaTime;
                if (_startupTimer >= NPC_SPAWN_DELAY) TrySpawnNPC();
            }

            // Products: apply pending refreshes on the main thread
            EscortProductRegistry.TryApplyPendingRefresh();

            // Keeps the Saveable field close to live state, so a save taken between explicit
            // pushes is at most 2.5 s stale.
            _saveDataRefreshTimer -= Time.deltaTime;
            if (_saveDataRefreshTimer <= 0f)
            {
                _saveDataRefreshTimer = SAVE_DATA_REFRESH_INTERVAL;
                BigPimpinSaveData.Instance?.PushNow();
            }

            // Apply the Rave-state visibility gate every frame so Big Pimp
            // hides or shows with the player's current location.
            try { BigPimpNPC.ApplyVisibilityFromRaveState(); } catch { }
        }
    }

    private void TryInitNativeRegistry()
    {
        _nativeRegistryTimer -= Time.deltaTime;
        if (_nativeRegistryTimer > 0f) return;
        _nativeRegistryTimer = NATIVE_REGISTRY_INTERVAL;
        try
        {
            // Both calls run on every attempt. RegisterAll runs even when TryEnsureAll reports
            // false.
            bool ensured = BrothelDeliveryLocations.TryEnsureAll();
            EscortProductRegistry.RegisterAll();
            if (ensured && EscortProductRegistry.All.Count > 0)
            {
                _nativeRegistryReady = true;
                MelonLogger.Msg("[bigpimpin] Native escort registry ready (products + delivery locations).");
            }
        }
        catch (Exception ex) { MelonLogger.Warning($"[bigpimpin] TryInitNativeRegistry: {ex.Message}"); }
    }

    /// <summary>
    /// Initializes all game data when dependencies are ready.
    /// Deferred from OnInitializeMelon and retried each frame until it succeeds.
    /// </summary>
    private void TryInitializeData()
    {
        // If any step throws, the flag stays false and the whole block runs again next frame.
        // Earlier steps run again too; the save data and the compass object are made only once.
        try
        {
            EscortManager.Initialize();
            BrothelManager.Initialize();
            BigPimpMessaging.Initialize();
            ModProductRegistry.RegisterProducts();

            // Initialize Save Data (Instance assigned in constructor)
            if (BigPimpinSaveData.Instance == null) _ = new BigPimpinSaveData();

            if (UnityEngine.Object.FindObjectOfType<BigPimpinCompassController>() == null)
            {
                GameObject compassObj = new GameObject("BigPimpinCompass");
                compassObj.AddComponent<BigPimpinCompassController>();
                // Created once; it survives scene changes.
                UnityEngine.Object.DontDestroyOnLoad(compassObj);
            }

            EscortContractService.Initialize();

            _dataInitialized = true;
            MelonLogger.Msg("[bigpimpin] Data initialized.");
        }
        catch (Exception ex) { MelonLogger.Error($"[bigpimpin] Init failed: {ex.Message}"); }
    }

    /// <summary>
    /// Attempts to spawn the Big Pimp NPC instance.
    /// </summary>
    private void TrySpawnNPC()
    {
        try
        {
            // Use Core API to resolve existing instance or native game scene NPCs
           var pimp = BigPimpNPC.Instance;
            if (pimp != null)
            {
                GameObject go = null;
                // gameObject is read inside its own try because the instance may refer to a
                // destroyed object.
                try { go = pimp.gameObject; } catch { }
                if (go != null)
                {
                    _npcSpawned = true;
                    BPLog.Debug($"[bigpimpin][spawn-diag] BigPimpNPC.Instance alive (host={NetworkHelper.IsHost}) -> attaching GLB to it.");
                    try { BigPimpNPC.EnsureModelOnExistingNpc(); } catch { }
                    return;
                }
            }

            // Check NPCManager for an existing big_pimp NPC not yet wrapped by BigPimpNPC
            try
            {
                // Picks up a 'big_pimp' NPC already present, for example one spawned by the host,
                // without creating one.
                var existing = NPCManager.GetNPC("big_pimp");
                if (existing != null && existing.gameObject != null)
                {
                    _npcSpawned = true;
                    BPLog.Debug($"[bigpimpin][spawn-diag] 'big_pimp' already in NPCManager (host={NetworkHelper.IsHost}) -> attaching GLB to existing NPC.");
                    try { BigPimpNPC.EnsureModelOnExistingNpc(); } catch { }
                    return;
                }
            }
            catch { }

            // Reset startup timer to retry if missing
            _startupTimer = 0f;
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin][spawn-diag] TrySpawnNPC threw (host={NetworkHelper.IsHost}): {ex}");
            _startupTimer = 0f;
        }
    }
}
#region SAVEDATA
/// <summary>
/// Saveable that persists the brothel state with the game save.
/// </summary>
internal sealed class BigPimpinSaveData : S1API.Internal.Abstraction.Saveable
{
    /// <summary>
    /// Points at the most recently constructed instance.
    /// </summary>
    public static BigPimpinSaveData? Instance { get; private set; }

    [S1API.Saveables.SaveableField("brothel_state")]
    private BrothelSaveData _data = new BrothelSaveData();

    public BigPimpinSaveData()
    {
        // Capture current state on creation
        try
        {
            // If capture throws, _data stays an empty BrothelSaveData.
            _data = BrothelSaveData.CreateFromCurrentState();
        }
        catch { }
        Instance = this;
    }

    /// <summary>Re-capture the blob immediately (Pause->Save path, periodic safety tick).</summary>
    public void PushNow()
    {
        // A failed capture keeps the previous blob.
        try { _data = BrothelSaveData.CreateFromCurrentState(); }
        catch (Exception) { }
    }

    protected override void OnCreated()
    {
        // S1API's Saveable base may declare OnCreated as a no-op - call it defensively.
        try { base.OnCreated(); } catch { }

        try
        {
            // No mod save-blob for this world -> fresh new-game progression, even when
            // raw UnityPrefs (per-install) still hold a previous world's tiers/records.
            BrothelSaveData.ResetAllToNewGame();
            MelonLogger.Msg("[bigpimpin] OnCreated: no mod save-blob -> reset all progression to New-Game defaults.");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[bigpimpin] OnCreated New-Game reset failed: {ex.Message}");
        }
    }

    protected override void OnLoaded()
    {
        MelonLogger.Msg($"[bigpimpin] OnLoaded: data={(_data == null ? "NULL" : "ok")}, " +
                       $"IntroCompleted={_data?.IntroCompleted ?? false}, " +
                       $"Escorts={_data?.Escorts?.Count ?? 0}.");

        // Push the loaded blob into the current state before anything reads it.
        BrothelSaveData.LoadIntoCurrentState(_data ?? new BrothelSaveData());
        BrothelManager.SyncAfterLoad();

        // Recreate quest on load.
        try { Helper.BigPimpinIntro.EnsureQuestStarted(); }
        catch (Exception ex) { MelonLogger.Warning($"[bigpimpin] EnsureQuestStarted (OnLoaded): {ex.Message}"); }
    }

    protected override void OnSaved()
    {
        // Re-capture after a save so the field holds the freshest state.
        try { _data = BrothelSaveData.CreateFromCurrentState(); }
        catch { }
    }
}
#endregion
