// Blackmail leverage: the clients it can be earned on (a cop, the mayor, the priest, shop owners), the shops,
// a patrol officer, the checkpoints; `shop NAME` (its prices), `search`, `curfew`, `checkpoint`.
using ScheduleOne.DevUtilities;
using ScheduleOne.GameTime;
using ScheduleOne.ItemFramework;
using ScheduleOne.Law;
using ScheduleOne.Map;
using ScheduleOne.NPCs;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Police;
using ScheduleOne.UI.Shop;
using UnityEngine;

namespace BigPimpinHost;

public partial class HostSession
{
    /// <summary>
    /// The officer is placed here when the scene is built, and `search` puts him back here
    /// afterwards.
    /// </summary>
    public static readonly Vector3 OfficerPost = new(40f, 0f, -20f);

    /// <summary>
    /// The scene extra runs on every MainSceneBuilder.Build, so each load of Main gets the
    /// customers, officer, shops and checkpoints again. The search callback is assigned with =, so
    /// it replaces any earlier handler rather than adding one.
    /// </summary>
    private void RegisterBlackmail()
    {
        MainSceneBuilder.Extras.Add(AddBlackmailScene);
        PoliceOfficer.onBodySearchConducted = (officer, player) => Print($"{officer.FullName} searches you");

        Register("shop", a =>
        {
            // The arguments are joined with spaces so that multi-word shop names can be typed.
            string name = string.Join(" ", a);
            // Matches the exact shop code or a case-insensitive prefix of the shop name. An empty
            // argument matches nothing, so the command falls through to listing every shop.
            var shop = ShopInterface.AllShops.FirstOrDefault(s => s != null && name.Length > 0 && (s.ShopCode == name
                || s.ShopName.StartsWith(name, StringComparison.OrdinalIgnoreCase)));
            if (shop == null) { Print("shops: " + string.Join(", ", ShopInterface.AllShops.Select(s => s.ShopName))); return; }
            Print($"shop {shop.ShopName}:");
            // Each price is read by putting one unit of the listing alone in the cart and asking
            // for the total, so the figure is whatever the cart's pricing yields. The cart is
            // cleared before each listing and once more after the loop, so nothing stays in it.
            foreach (var listing in shop.Listings)
            {
                shop.Cart.ClearCart();
                shop.Cart.AddItem(listing, 1);
                Print($"  {listing.Item.Name}: ${shop.Cart.GetTotalCost():0.##}");
            }
            shop.Cart.ClearCart();
        });
        Register("search", a =>
        {
            // The patrol officer walks up to the player and looks for a reason to search, then goes back to his post.
            var officer = NPCManager.NPCRegistry.OfType<PoliceOfficer>().First();
            // The count is compared after the wait. A search that does happen is already printed
            // by the onBodySearchConducted callback, so only the no-search case prints here.
            int before = officer.BodySearchCount;
            // The officer is set 2 m along x from the player, so he is close when his next
            // investigation check runs.
            officer.transform.position = Player.Local.transform.position + new Vector3(2f, 0f, 0f);
            // The wait covers one full investigation interval plus half a second. For example, an
            // interval of 5 s gives 5.5 s, which is 55 frames.
            RunFrames(officer.InvestigationInterval + 0.5f);
            officer.transform.position = OfficerPost;
            if (officer.BodySearchCount == before) Print($"{officer.FullName} does not search you");
        });
        Register("curfew", a =>
        {
            // One frame runs first so the curfew flags reflect the current clock before they are
            // read.
            RunFrames(FrameTime);
            var curfew = NetworkSingleton<CurfewManager>.Instance;
            // The `0000` format pads clock times to four digits; for example, 600 prints as
            // "0600".
            Print($"curfew {(curfew.IsEnabled ? "on" : "off")} ({curfew.CurfewStartTime:0000}-{curfew.CurfewEndTime:0000}), "
                + $"time {NetworkSingleton<TimeManager>.Instance.CurrentTime:0000}" + (curfew.PlayerViolatingCurfew ? ", you are violating it" : ""));
        });
        Register("checkpoint", a =>
        {
            // The player drives through Checkpoint1 and comes back.
            var checkpoint = NetworkSingleton<CheckpointManager>.Instance.GetCheckpoint(CheckpointManager.ECheckpointLocation.Checkpoint1);
            // The starting position is kept so the player can be returned after the pass.
            Vector3 from = Player.Local.transform.position;
            Player.Local.transform.position = checkpoint.transform.position;
            // One frame at the checkpoint lets it detect the player. PlayerInCheckpoint is read
            // before the player is moved back.
            RunFrames(FrameTime);
            bool stopped = checkpoint.PlayerInCheckpoint;
            Player.Local.transform.position = from;
            // A second frame after the return lets the checkpoint see the player leave before the
            // result is printed.
            RunFrames(FrameTime);
            Print(stopped ? "stopped at checkpoint " + checkpoint.Location : "passed checkpoint " + checkpoint.Location);
        });
    }

    /// <summary>
    /// Runs inside MainSceneBuilder.Build as one of its Extras, so it runs on every scene build,
    /// for new games and loaded saves alike.
    /// </summary>
    private static void AddBlackmailScene()
    {
        MainSceneBuilder.AddCustomer("chris_sullivan", "Chris", "Sullivan", EMapRegion.Downtown, new Vector3(15f, 0f, -5f));
        MainSceneBuilder.AddCustomer("walter_cussler", "Walter", "Cussler", EMapRegion.Northtown, new Vector3(-10f, 0f, 85f));
        MainSceneBuilder.AddCustomer("dan_samwell", "Dan", "Samwell", EMapRegion.Westville, new Vector3(-145f, -3f, 40f));
        MainSceneBuilder.AddCustomer("charles_rowland", "Charles", "Rowland", EMapRegion.Westville, new Vector3(-170f, -3f, 70f));
        MainSceneBuilder.AddCustomer("herbert_bleuball", "Herbert", "Bleuball", EMapRegion.Westville, new Vector3(-110f, -3f, 90f));

        var officer = MainSceneBuilder.AddNpc<PoliceOfficer>("officer_green", "Officer", "Green", EMapRegion.Downtown, OfficerPost);
        officer.SearchCooldown = 10f;

        AddShop("Dan's Hardware", "dan_hardware", new Vector3(-140f, -3f, 35f), ("Shovel", 30f), ("Watering Can", 15f));
        AddShop("Gas-Mart (West)", "gas_mart_west", new Vector3(-175f, -3f, 75f), ("Energy Drink", 6f), ("Cuke", 4f));
        AddShop("Bleuballs Boutique", "bleuballs_boutique", new Vector3(-105f, -3f, 95f), ("Collar Jacket", 120f), ("Sunglasses", 40f));

        var checkpoints = NetworkSingleton<CheckpointManager>.Instance;
        // Each position i becomes an object named "Checkpoint" + (i + 1). Its Location is the enum
        // value with the integer i, and it is registered with the CheckpointManager in that order.
        var positions = new[] { new Vector3(-60f, 0f, 20f), new Vector3(60f, 0f, 10f), new Vector3(-40f, 0f, -40f), new Vector3(90f, 0f, 40f) };
        for (int i = 0; i < positions.Length; i++)
        {
            var checkpoint = MainSceneBuilder.Place("Checkpoint" + (i + 1), positions[i]).AddComponent<CheckpointInstance>();
            checkpoint.Location = (CheckpointManager.ECheckpointLocation)i;
            checkpoints.Checkpoints.Add(checkpoint);
        }
        // The law has the first checkpoint manned.
        checkpoints.SetCheckpointEnabled(CheckpointManager.ECheckpointLocation.Checkpoint1, true, 2);
    }

    /// <summary>
    /// Each (item, price) pair becomes a new ItemDefinition, listed in the order given. Its ID is
    /// the lowercase name with spaces turned to underscores, so "Watering Can" becomes
    /// "watering_can", and its base purchase price is the given price.
    /// </summary>
    private static void AddShop(string name, string code, Vector3 position, params (string item, float price)[] items)
    {
        var shop = MainSceneBuilder.Place(name, position).AddComponent<ShopInterface>();
        shop.ShopName = name;
        shop.ShopCode = code;
        foreach (var (item, price) in items)
        {
            var def = ScriptableObject.CreateInstance<ItemDefinition>();
            def.ID = item.ToLowerInvariant().Replace(' ', '_');
            def.Name = item;
            def.BasePurchasePrice = price;
            shop.Listings.Add(new ShopListing { name = item, Item = def });
        }
    }
}
