/*
 * Manages the stash inventories of the escort NPCs at the MidnightSuites location, one per tier.
 * EnsureInventory is the step the other paths share: it finds the game NPC's inventory, restores
 * saved contents on the host the first time a location and tier is reached, and drops empty cash
 * stacks. Open shows that inventory in the game's storage menu, and TryInsertCash puts earnings
 * into it. A timed drain moves coke baggies from it into tier stock on the host, or reports them
 * to the host from a client. Saving snapshots each stash into entries keyed by location and tier,
 * and loading queues them until EnsureInventory next reaches that stash.
 */
using System;
using System.Collections.Generic;
using bigpimpin.Brothel;
using bigpimpin.Compat;
using bigpimpin.Helper;
using bigpimpin.Net;
using ScheduleOne.DevUtilities;
using ScheduleOne.ItemFramework;
using ScheduleOne.Money;
using ScheduleOne.NPCs;
using ScheduleOne.UI;
using UnityEngine;

namespace bigpimpin.NPC;

internal static class EscortInventoryManager
{
    public const int SlotCount = 5;

    /// <summary>
    /// Keys whose stash has been initialised and checked for a pending restore in this scene;
    /// case-insensitive, so location ids that differ only in case share an entry.
    /// </summary>
    private static readonly HashSet<string> _ensured =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Saved stashes not yet applied, keyed like _ensured; an entry is removed once restored, so it
    /// applies only once.
    /// </summary>
    private static readonly Dictionary<string, EscortInventorySaveEntry> _pendingRestore =
        new Dictionary<string, EscortInventorySaveEntry>(StringComparer.OrdinalIgnoreCase);

    private const string StockLocationId = "MidnightSuites";
    /// <summary>
    /// Seconds left until the next drain; it starts at zero, so the first TickDrainStashCoke drains
    /// at once.
    /// </summary>
    private static float _drainTimer;

    /// <summary>
    /// Joins location and numeric tier, e.g. a tier with value 2 at MidnightSuites gives
    /// "MidnightSuites|2", and a null location gives "|2".
    /// </summary>
    private static string Key(string locationId, EscortTier tier)
        => (locationId ?? string.Empty) + "|" + ((int)tier);

    /// <summary>
    /// Only the ensured set is cleared; pending restores survive the reload and still apply when
    /// each stash is next ensured.
    /// </summary>
    public static void ResetForSceneReload()
    {
        _ensured.Clear();
    }

    /// <summary>
    /// Only managed slots, those with a tier at MidnightSuites, are saved; a slot whose snapshot
    /// comes back null is left out instead of ending the whole list.
    /// </summary>
    public static List<EscortInventorySaveEntry> SnapshotForSave()
    {
        var result = new List<EscortInventorySaveEntry>();
        try
        {
            IReadOnlyList<EscortSlotBase> slots = EscortNPCRegistry.AllSlots;
            if (slots == null) return result;

            for (int i = 0; i < slots.Count; i++)
            {
                EscortSlotBase slot = slots[i];
                if (slot == null) continue;
                if (!IsManagedSlot(slot)) continue;

                EscortTier tier = slot.InitialTier!.Value;
                EscortInventorySaveEntry entry = SnapshotInventory(slot.LocationId, tier);
                if (entry != null) result.Add(entry);
            }
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin] EscortInventoryManager.SnapshotForSave: {ex.Message}");
        }
        return result;
    }

    /// <summary>
    /// Clearing _ensured as well makes stashes already ensured in this scene go through the restore
    /// step again. Entries with a blank location are dropped, and a later entry with the same key
    /// replaces an earlier one.
    /// </summary>
    public static void LoadFromSave(List<EscortInventorySaveEntry> data)
    {
        _pendingRestore.Clear();
        _ensured.Clear();
        if (data == null) return;

        for (int i = 0; i < data.Count; i++)
        {
            var e = data[i];
            if (e == null || string.IsNullOrWhiteSpace(e.LocationId)) continue;
            _pendingRestore[Key(e.LocationId, (EscortTier)e.Tier)] = e;
        }
    }

    public static NPCInventory EnsureInventory(EscortSlotBase slot)
    {
        if (slot == null || !IsManagedSlot(slot)) return null;

        string id;
        EscortTier tier;
        try
        {
            id = slot.ID;
            tier = slot.InitialTier!.Value;
        }
        catch { return null; }

        if (string.IsNullOrWhiteSpace(id)) return null;

        ScheduleOne.NPCs.NPC npc;
        try { npc = NPCManager.GetNPC(id); }
        catch { npc = null; }
        if (npc == null) return null;

        NPCInventory gameInv = npc.Inventory;
        if (gameInv == null) return null;

        string key = Key(slot.LocationId, tier);
        // The first call per key in a scene initialises the slot's own inventory and, on the host
        // only, applies a pending save entry; on a client the pending entry stays queued.
        if (!_ensured.Contains(key))
        {
            try
            {
                slot.Inventory?.EnsureInitialized();
            }
            catch { }

            _ensured.Add(key);

            if (NetworkHelper.IsHost && _pendingRestore.TryGetValue(key, out var pending))
            {
                _pendingRestore.Remove(key);
                RestoreInventory(gameInv, pending);
            }
        }

        // Runs on every call, not only the first, so emptied cash stacks are removed whenever the
        // stash is reached.
        ClearZeroCash(gameInv);

        return gameInv;
    }

    /// <summary>
    /// Clears slots holding cash with a balance of zero or less; if the balance can't be read it
    /// stays 1, so that slot is kept.
    /// </summary>
    private static void ClearZeroCash(NPCInventory gameInv)
    {
        try
        {
            List<ItemSlot> slots = gameInv?.ItemSlots;
            if (slots == null) return;
            for (int i = 0; i < slots.Count; i++)
            {
                ItemSlot s;
                try { s = slots[i]; } catch { continue; }
                if (s == null) continue;
                ItemInstance inst;
                try { inst = s.ItemInstance; } catch { continue; }
                if (inst == null) continue;
                CashInstance cash;
                try { cash = GameCompat.TryCast<CashInstance>(inst); } catch { cash = null; }
                if (cash == null) continue;
                float bal = 1f;
                try { bal = cash.Balance; } catch { }
                if (bal <= 0f)
                {
                    try { s.ClearStoredInstance(false); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Goes through EnsureInventory so a pending restore lands before the menu shows the stash;
    /// does nothing when the storage menu singleton or the owner cast isn't available.
    /// </summary>
    public static void Open(EscortSlotBase slot)
    {
        try
        {
            NPCInventory gameInv = EnsureInventory(slot);
            if (gameInv == null) return;

            if (!Singleton<StorageMenu>.InstanceExists) return;
            StorageMenu menu = Singleton<StorageMenu>.Instance;
            if (menu == null) return;

            IItemSlotOwner owner = GameCompat.TryCast<IItemSlotOwner>(gameInv);
            if (owner == null) return;

            EscortTier tier = slot.InitialTier!.Value;
            string name = ResolveEscortName(slot.LocationId, tier);
            string title = "Stash";

            menu.Open(owner, name, title, null);
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin] EscortInventoryManager.Open: {ex.Message}");
        }
    }

    /// <summary>
    /// Host only. Adds to the first existing cash stack, or else creates a cash item in the first
    /// empty slot; e.g. 50 into a stash holding 20 cash in slot 2 leaves 70 there. Returns false
    /// for a non-positive amount, a missing slot, NPC or money manager, or a stash with no cash
    /// stack and no empty slot.
    /// </summary>
    public static bool TryInsertCash(EscortTier tier, int amount)
    {
        if (amount <= 0) return false;
        if (!NetworkHelper.IsHost) return false;

        try
        {
            EscortSlotBase slot = ResolveManagedSlot(tier);
            if (slot == null) return false;

            NPCInventory gameInv = EnsureInventory(slot);
            if (gameInv == null) return false;

            List<ItemSlot> slots = gameInv.ItemSlots;
            if (slots == null) return false;

            MoneyManager mm = NetworkSingleton<MoneyManager>.Instance;
            if (mm == null) return false;

            for (int i = 0; i < slots.Count; i++)
            {
                ItemSlot s;
                try { s = slots[i]; } catch { continue; }
                if (s == null) continue;

                ItemInstance inst;
                try { inst = s.ItemInstance; } catch { inst = null; }
                if (inst == null) continue;

                CashInstance cash;
                try { cash = GameCompat.TryCast<CashInstance>(inst); } catch { cash = null; }
                if (cash == null) continue;

                // If changing this stack's balance throws, the loop moves on to the next cash
                // stack.
                try
                {
                    cash.ChangeBalance(amount);
                    BPLog.Debug($"[bigpimpin] EscortInventoryManager.TryInsertCash: +${amount} -> {tier} stash cash slot {i} (consolidated)");
                    return true;
                }
                catch { continue; }
            }

            // Reached only when no cash stack took the amount; a new instance for the full amount
            // goes into the first slot holding no item.
            CashInstance newCash;
            try { newCash = mm.GetCashInstance(amount); }
            catch { newCash = null; }
            if (newCash == null) return false;

            for (int i = 0; i < slots.Count; i++)
            {
                ItemSlot s;
                try { s = slots[i]; } catch { continue; }
                if (s == null) continue;

                ItemInstance inst;
                try { inst = s.ItemInstance; } catch { inst = null; }
                if (inst != null) continue;

                // A store that throws ends the insert with false instead of trying the next empty
                // slot.
                try { s.SetStoredItem(newCash, false); }
                catch { return false; }

                BPLog.Debug($"[bigpimpin] EscortInventoryManager.TryInsertCash: ${amount} -> {tier} stash slot {i} (new)");
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin] EscortInventoryManager.TryInsertCash: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Drains at most once per 2 seconds of summed dt; with dt of 0.5 on each call, calls 1, 5, 9
    /// and so on drain.
    /// </summary>
    public static void TickDrainStashCoke(float dt)
    {
        _drainTimer -= dt;
        if (_drainTimer > 0f) return;
        _drainTimer = 2f;
        DrainStashCokeIntoStock();
    }

    /// <summary>
    /// Runs on the host or a client peer and does nothing otherwise. The host adds drained baggies
    /// to that tier's stock, advances the intro handover step and saves once if anything moved; a
    /// client only reports the count through StashNetSync and leaves stock to the host.
    /// </summary>
    public static void DrainStashCokeIntoStock()
    {
        bool isHost = NetworkHelper.IsHost;
        bool isClient = !isHost && ModNet.IsClientPeer;
        if (!isHost && !isClient) return;

        try
        {
            IReadOnlyList<EscortSlotBase> slots = EscortNPCRegistry.AllSlots;
            if (slots == null) return;

            bool any = false;
            for (int i = 0; i < slots.Count; i++)
            {
                EscortSlotBase slot = slots[i];
                if (slot == null || !IsManagedSlot(slot)) continue;

                EscortTier tier = slot.InitialTier!.Value;
                NPCInventory gameInv = EnsureInventory(slot);
                List<ItemSlot> invSlots = gameInv?.ItemSlots;
                if (invSlots == null) continue;

                // Returns how many baggies left the stash for this tier; zero skips both the stock
                // and the sync steps.
                int n = InventoryHelper.DrainCokeBaggiesByTierFromSlots(invSlots, tier);
                if (n <= 0) continue;

                if (isHost)
                {
                    EscortStockManager.AddBaggies(slot.LocationId, tier, n);
                    BPLog.Trace(
                        "stock",
                        $"stash coke drained {n} baggie(s) -> {tier} stock");
                    any = true;

                    try { BigPimpinIntro.CompleteFirstHandoverStep(); } catch { }
                }
                else
                {
                    try { StashNetSync.AddSupplied(tier, n); } catch { }
                }
            }

            if (any)
            {
                try { BigPimpinSaveData.Instance?.PushNow(); } catch { }
            }
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn(
                $"[bigpimpin] EscortInventoryManager.DrainStashCokeIntoStock: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the showroom escort's name when it is set, else the tier's display name plus " Escort".
    /// </summary>
    private static string ResolveEscortName(string locationId, EscortTier tier)
    {
        try
        {
            EscortInstance inst = ShowroomEscorts.Get(locationId, tier);
            if (inst != null && !string.IsNullOrWhiteSpace(inst.Name))
                return inst.Name;
        }
        catch { }

        return EscortTierHelper.GetDisplayName(tier) + " Escort";
    }

    /// <summary>
    /// Returns the first managed slot for the tier; later matches are ignored.
    /// </summary>
    private static EscortSlotBase ResolveManagedSlot(EscortTier tier)
    {
        try
        {
            IReadOnlyList<EscortSlotBase> slots = EscortNPCRegistry.AllSlots;
            if (slots == null) return null;

            for (int i = 0; i < slots.Count; i++)
            {
                EscortSlotBase slot = slots[i];
                if (slot == null) continue;
                if (!IsManagedSlot(slot)) continue;
                if (!slot.InitialTier.HasValue || slot.InitialTier.Value != tier) continue;
                return slot;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// A managed slot has a tier and sits at MidnightSuites, compared case-insensitively; any
    /// exception counts as unmanaged.
    /// </summary>
    private static bool IsManagedSlot(EscortSlotBase slot)
    {
        try
        {
            return slot.InitialTier.HasValue
                && string.Equals(slot.LocationId, StockLocationId, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// When the NPC or its inventory isn't available, the still-pending save entry is returned so
    /// unrestored contents carry over into the next save; with no pending entry the stash is left
    /// out.
    /// </summary>
    private static EscortInventorySaveEntry SnapshotInventory(string locationId, EscortTier tier)
    {
        try
        {
            ScheduleOne.NPCs.NPC npc = ResolveGameNpc(locationId, tier);
            NPCInventory gameInv = npc?.Inventory;
            if (gameInv == null)
            {
                if (_pendingRestore.TryGetValue(Key(locationId, tier), out var pending))
                    return pending;
                return null;
            }

            var entry = new EscortInventorySaveEntry
            {
                LocationId = locationId,
                Tier = (int)tier,
            };

            List<ItemSlot> slots = gameInv.ItemSlots;
            if (slots != null)
            {
                for (int i = 0; i < slots.Count; i++)
                {
                    ItemSlot s;
                    try { s = slots[i]; } catch { continue; }
                    if (s == null) continue;

                    ItemInstance inst;
                    try { inst = s.ItemInstance; } catch { continue; }
                    if (inst == null) continue;

                    int qty = inst.Quantity;
                    // Cash is saved as its balance.
                    try { CashInstance cash = GameCompat.TryCast<CashInstance>(inst); if (cash != null) qty = Mathf.RoundToInt(cash.Balance); } catch { }
                    // Rounding means a balance of 12.4 saves as 12; empty stacks and cash that
                    // rounds to zero are not saved.
                    if (qty <= 0) continue;

                    string defId = null;
                    try { defId = inst.Definition?.ID; } catch { }
                    if (string.IsNullOrWhiteSpace(defId)) continue;

                    // Stays -1 for items without a quality, which RestoreInventory reads as
                    // nothing to set.
                    int quality = -1;
                    try
                    {
                        QualityItemInstance qii = GameCompat.TryCast<QualityItemInstance>(inst);
                        if (qii != null) quality = (int)qii.Quality;
                    }
                    catch { }

                    entry.Stacks.Add(new EscortInventoryStack
                    {
                        DefinitionId = defId,
                        Quality = quality,
                        Quantity = qty,
                    });
                }
            }

            return entry;
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin] EscortInventoryManager.SnapshotInventory: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Fills slots in order from the first, not at the positions the items were saved from; skipped
    /// stacks use no slot, a null slot uses one index, and stacks left once slots run out are
    /// dropped.
    /// </summary>
    private static void RestoreInventory(NPCInventory gameInv, EscortInventorySaveEntry entry)
    {
        if (gameInv == null || entry?.Stacks == null) return;

        try
        {
            List<ItemSlot> slots = gameInv.ItemSlots;
            if (slots == null) return;

            int slotIdx = 0;
            for (int i = 0; i < entry.Stacks.Count && slotIdx < slots.Count; i++)
            {
                EscortInventoryStack st = entry.Stacks[i];
                if (st == null || string.IsNullOrWhiteSpace(st.DefinitionId) || st.Quantity <= 0)
                    continue;

                ItemDefinition def;
                // A definition id that the registry can't resolve skips the stack.
                try { def = ScheduleOne.Registry.GetItem(st.DefinitionId); }
                catch { def = null; }
                if (def == null) continue;

                ItemInstance inst;
                try { inst = def.GetDefaultInstance(st.Quantity); }
                catch { inst = null; }
                if (inst == null) continue;
                // For cash the saved quantity holds the balance, so the balance is set from it.
                try { GameCompat.TryCast<CashInstance>(inst)?.SetBalance(st.Quantity); } catch { }

                if (st.Quality >= 0)
                {
                    try
                    {
                        QualityItemInstance qii = GameCompat.TryCast<QualityItemInstance>(inst);
                        qii?.SetQuality((EQuality)st.Quality);
                    }
                    catch { }
                }

                ItemSlot s;
                try { s = slots[slotIdx]; } catch { s = null; }
                if (s == null) { slotIdx++; continue; }

                try { s.SetStoredItem(inst, false); }
                catch { }

                slotIdx++;
            }
        }
        catch (Exception ex)
        {
            BPLog.DebugWarn($"[bigpimpin] EscortInventoryManager.RestoreInventory: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike ResolveManagedSlot, this matches the given location case-insensitively; the first
    /// matching slot decides the result even if its NPC lookup returns null.
    /// </summary>
    private static ScheduleOne.NPCs.NPC ResolveGameNpc(string locationId, EscortTier tier)
    {
        try
        {
            IReadOnlyList<EscortSlotBase> slots = EscortNPCRegistry.AllSlots;
            if (slots == null) return null;
            for (int i = 0; i < slots.Count; i++)
            {
                EscortSlotBase slot = slots[i];
                if (slot == null) continue;
                if (!slot.InitialTier.HasValue || slot.InitialTier.Value != tier) continue;
                if (!string.Equals(slot.LocationId, locationId, StringComparison.OrdinalIgnoreCase)) continue;
                try { return NPCManager.GetNPC(slot.ID); }
                catch { return null; }
            }
        }
        catch { }
        return null;
    }
}
