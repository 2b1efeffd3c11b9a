// Dates: the contracts customers hold (`contracts`), what a storage holds (`inventory NPC|deaddrop`),
// handing a customer her delivery (`handover NPC`), and the player's cash and bank changes as they happen.
using bigpimpin.Clients;
using ScheduleOne.DevUtilities;
using ScheduleOne.Economy;
using ScheduleOne.ItemFramework;
using ScheduleOne.NPCs;
using ScheduleOne.Money;
using ScheduleOne.Quests;
using ScheduleOne.UI.Handover;
using UnityEngine;

namespace BigPimpinHost;

public partial class HostSession
{
    private void RegisterDates()
    {
        // Runs on every scene build. It creates a HandoverScreen so Singleton<HandoverScreen>
        // exists for `handover`, and subscribes to the new scene's MoneyManager so cash and bank
        // changes print as they happen.
        MainSceneBuilder.Extras.Add(() =>
        {
            new GameObject("HandoverScreen").AddComponent<HandoverScreen>();
            var money = NetworkSingleton<MoneyManager>.Instance;
            // Zero changes are skipped. The custom format always shows a sign; for example, a
            // change of 50 ending at 150 prints "cash +50 -> 150".
            money.onCashChanged += change => { if (change != 0f) Print($"cash {change:+0.##;-0.##} -> {money.cashBalance:0.##}"); };
            // The amount is unit amount times quantity, so 2 units at 25 print as "+50".
            money.onTransaction += t => Print($"bank {t.unit_Amount * t.quantity:+0.##;-0.##} '{t.transaction_Name}' -> {money.onlineBalance:0.##}");
        });
        Register("contracts", a =>
        {
            // Pending offers from unlocked customers are printed first; the contracts already made
            // follow.
            foreach (var c in Customer.UnlockedCustomers.Where(c => c != null && c.OfferedContractInfo != null))
                Print($"offer {c.NPC.FullName}: {c.OfferedContractInfo.Products?.GetCommaSeperatedString()} ${c.OfferedContractInfo.Payment:0}");
            foreach (var k in Contract.Contracts.Where(k => k != null))
            {
                string customer = k.Customer != null ? k.Customer.NPC.FullName : "?";
                var w = k.DeliveryWindow;
                // "any time" is printed when the contract has no delivery window or its window is
                // disabled.
                string window = w != null && w.IsEnabled ? $"{w.WindowStartTime:0000}-{w.WindowEndTime:0000}" : "any time";
                // The escort is looked up by the customer NPC's ID. A missing customer or no
                // escort prints "-".
                string escort = k.Customer != null ? EscortContractService.GetEscortForCustomer(k.Customer.NPC.ID)?.Name : null;
                Print($"contract {customer}: {k.ProductList.GetCommaSeperatedString()} ${k.Payment:0} window {window} {k.State}"
                    + (k.Customer != null && k.Customer.CurrentContract == k && k.Customer.IsAwaitingDelivery ? " awaiting delivery" : "")
                    + $" escort {escort ?? "-"}");
            }
        });
        // The player hands a customer her delivery (the game opens the handover screen).
        Register("handover", a =>
        {
            // An unknown name throws in NpcNamed, and Execute reports it as "command failed". An
            // NPC without a Customer component gives null, which the ?. turns into "no contract to
            // hand over".
            var customer = NpcNamed(a[0]).GetComponent<Customer>();
            if (customer?.CurrentContract == null) { Print("no contract to hand over"); return; }
            customer.OpenHandover();
            var screen = Singleton<HandoverScreen>.Instance;
            // The screen is read right after OpenHandover and before any frame runs. If it is not
            // open, nothing is printed; the frame then runs either way.
            if (screen.IsOpen) Print($"handover screen: {screen.CurrentContract.ProductList.GetCommaSeperatedString()} ${screen.Price:0}");
            RunFrames(FrameTime);
        });
        Register("inventory", a =>
        {
            List<ItemSlot> slots;
            string name;
            // "deaddrop", in any case, selects the first non-null dead drop; anything else is
            // taken as an NPC name.
            if (a[0].Equals("deaddrop", StringComparison.OrdinalIgnoreCase))
            {
                var drop = TheDeadDrop;
                slots = drop.Storage.ItemSlots;
                name = drop.DeadDropName;
            }
            else
            {
                NPC npc = NpcNamed(a[0]);
                // An NPC without an inventory reports "empty" instead of failing.
                slots = npc.Inventory != null ? npc.Inventory.ItemSlots : new List<ItemSlot>();
                name = npc.FullName;
            }
            // Empty slots are skipped. Cash shows its balance; every other item shows its quantity
            // and name.
            var items = slots.Where(s => s?.ItemInstance != null).Select(s => s.ItemInstance is CashInstance cash
                ? $"cash ${cash.Balance:0.##}" : $"{s.ItemInstance.Quantity}x {s.ItemInstance.Name}").ToList();
            Print($"inventory {name}: {(items.Count > 0 ? string.Join(", ", items) : "empty")}");
        });
    }
}
