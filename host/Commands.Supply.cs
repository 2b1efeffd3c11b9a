// Coke supply and the escorts' moods: putting items into a storage (the dead drop, an escort's stash),
// opening and closing a storage, talking to and punching an NPC, and the escorts' stock (`stock`).
using System.Globalization;
using bigpimpin.Brothel;
using ScheduleOne.Combat;
using ScheduleOne.DevUtilities;
using ScheduleOne.Dialogue;
using ScheduleOne.Economy;
using ScheduleOne.ItemFramework;
using ScheduleOne.NPCs;
using ScheduleOne.Product;
using ScheduleOne.UI;
using UnityEngine;
using NPC = ScheduleOne.NPCs.NPC;

namespace BigPimpinHost;

public partial class HostSession
{
    private void RegisterSupply()
    {
        // Runs on every scene build, so each new NotificationsManager prints its notifications.
        MainSceneBuilder.Extras.Add(() => Singleton<NotificationsManager>.Instance.onNotification += n => Print($"notification: {n.Title} - {n.Subtitle}"));
        // put ITEM QTY [QUALITY] into deaddrop|NPC: a product goes in its first packaging (a baggie).
        Register("put", a =>
        {
            // The position of "into" tells whether a quality was given. For "put X 5 Q into
            // deaddrop", "into" is at index 3, so Q is parsed case-insensitively as an EQuality.
            // For "put X 5 into deaddrop", it is at index 2, so the quality is Standard.
            int into = Array.FindIndex(a, s => s.Equals("into", StringComparison.OrdinalIgnoreCase));
            // An unknown item ID throws, and Execute prints "command failed: no item ...".
            var def = ScheduleOne.Registry.GetItem(a[0]) ?? throw new InvalidOperationException("no item " + a[0]);
            int qty = int.Parse(a[1]);
            var quality = into > 2 ? Enum.Parse<EQuality>(a[2], true) : EQuality.Standard;
            // A product is built with its first valid packaging, or null if it has none; any other
            // item uses its default instance.
            ItemInstance item = def is ProductDefinition product
                ? new ProductItemInstance(product, qty, quality, product.ValidPackaging.FirstOrDefault())
                : def.GetDefaultInstance(qty);
            // Quality is set on every quality item, products included.
            if (item is QualityItemInstance q) q.SetQuality(quality);
            string target = a[into + 1];
            var menu = Singleton<StorageMenu>.Instance;
            if (target.Equals("deaddrop", StringComparison.OrdinalIgnoreCase))
            {
                var storage = TheDeadDrop.Storage;
                // The dead drop is opened through the storage menu if it is not already open. The
                // whole quantity must fit, so the insert is all or nothing.
                if (!storage.IsOpened) menu.Open(storage);
                if (!storage.CanItemFit(item, qty)) { Print("no room in the dead drop"); return; }
                storage.InsertItem(item);
            }
            else
            {
                NPC npc = NpcNamed(target);
                // An NPC's stash is reached by talking to her; it is whatever the storage menu then shows.
                bool StashOpen() => menu.IsOpen && ReferenceEquals(menu.OpenedOwner, npc.Inventory);
                // StashOpen is checked again after TalkTo, because talking is what may open the
                // NPC's stash in the storage menu.
                if (!StashOpen()) TalkTo(npc);
                if (!StashOpen()) { Print($"{npc.FullName}'s stash is not open"); return; }
                int left = qty;
                // Slots are filled in order, each taking as much as it can hold of what is left.
                // For example, 25 items with two slots of capacity 20 go in as 20, then 5, leaving
                // 0.
                foreach (var slot in npc.Inventory.ItemSlots)
                {
                    int room = Math.Min(left, slot.GetCapacityForItem(item));
                    if (room <= 0) continue;
                    slot.InsertItem(item.GetCopy(room));
                    left -= room;
                }
                if (left > 0) Print($"no room for {left} in {npc.FullName}'s stash");
            }
            Print($"put {qty}x {def.Name} ({quality}) into {target}");
        });
        Register("open", a =>
        {
            // `open` always uses the scene's first dead drop, then prints what the menu shows.
            var storage = TheDeadDrop.Storage;
            Singleton<StorageMenu>.Instance.Open(storage);
            PrintStorageMenu();
        });
        Register("close", a =>
        {
            var menu = Singleton<StorageMenu>.Instance;
            if (!menu.IsOpen) { Print("no storage open"); return; }
            // The title is read before CloseMenu; one frame then runs after closing.
            Print($"closed {menu.TitleLabel}");
            menu.CloseMenu();
            RunFrames(FrameTime);
        });
        Register("talk", a =>
        {
            TalkTo(NpcNamed(a[0]));
            PrintStorageMenu();
        });
        // punch NPC [N]: N fist hits in a row, one a frame.
        Register("punch", a =>
        {
            // A missing name throws in NpcNamed. The count defaults to 1. Each hit sets IsPunching
            // on the scene's PunchController around a TakeDamage(20) call, then runs one frame, so
            // 3 punches are three separate hits over three frames.
            NPC npc = NpcNamed(a[0]);
            var fist = UnityEngine.Object.FindObjectOfType<PunchController>();
            int n = a.Length > 1 ? int.Parse(a[1]) : 1;
            for (int i = 0; i < n; i++)
            {
                fist.IsPunching = true;
                npc.Health.TakeDamage(20f, false);
                fist.IsPunching = false;
                RunFrames(FrameTime);
            }
            Print($"punched {npc.FullName} {n}x: health {npc.Health.Health:0}" + (npc.Health.IsKnockedOut ? " knocked out" : ""));
        });
        Register("stock", a =>
        {
            // The four tiers are printed in this fixed order, all for the "MidnightSuites" stock.
            // A tier with no entry prints "none".
            foreach (EscortTier tier in new[] { EscortTier.Street, EscortTier.Madam, EscortTier.Executive, EscortTier.Presidential })
            {
                var e = EscortStockManager.Peek("MidnightSuites", tier);
                if (e == null) { Print($"stock {tier}: none"); continue; }
                // Stock uses the invariant culture, so the decimal separator is always a point.
                Print($"stock {tier}: {e.Stock.ToString("0.##", CultureInfo.InvariantCulture)} baggies, punches {e.PunchCountTotal} ({e.ConsecutivePunches} in a row), motivation {e.MotivationLevel}"
                    + (e.SupaHoe ? ", supa hoe" : "") + (e.LeftPermanently ? ", left" : "") + (e.EmptySinceDay >= 0 ? $", empty since day {e.EmptySinceDay} (stage {e.EscalationStage})" : ""));
            }
        });
    }

    // The player presses the interact key while looking at the NPC.
    private void TalkTo(NPC npc)
    {
        // Passing true finds the DialogueController even under an inactive child. The interactable
        // is hovered before StartInteract, as looking at the NPC comes before pressing the key,
        // and one frame then runs so the result shows.
        var obj = npc.GetComponentInChildren<DialogueController>(true).IntObj;
        obj.Hovered();
        obj.StartInteract();
        RunFrames(FrameTime);
    }

    private static void PrintStorageMenu()
    {
        var menu = Singleton<StorageMenu>.Instance;
        if (!menu.IsOpen) { Print("no storage open"); return; }
        // Cash is matched first, then quality items with their quality, then any other item. Empty
        // slots are skipped.
        var items = menu.OpenedOwner.ItemSlots.Where(s => s?.ItemInstance != null).Select(s => s.ItemInstance switch
        {
            CashInstance cash => $"cash ${cash.Balance:0.##}",
            QualityItemInstance q => $"{q.Quantity}x {q.Name} ({q.Quality})",
            var i => $"{i.Quantity}x {i.Name}",
        }).ToList();
        Print($"storage open: {menu.TitleLabel} - {menu.SubtitleLabel}: {(items.Count > 0 ? string.Join(", ", items) : "empty")}");
    }
}
