// The Main scene's content, as the game's scene holds it when the player enters: the managers, the
// player with the phone, the clock, the NPCs src looks up, the dead drop and the tattoo shop.
using ScheduleOne;
using ScheduleOne.Calling;
using ScheduleOne.DevUtilities;
using ScheduleOne.Doors;
using ScheduleOne.Economy;
using ScheduleOne.GameTime;
using ScheduleOne.ItemFramework;
using ScheduleOne.Map;
using ScheduleOne.Money;
using ScheduleOne.NPCs;
using ScheduleOne.Persistence;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Product;
using ScheduleOne.Product.Packaging;
using ScheduleOne.Quests;
using ScheduleOne.Storage;
using ScheduleOne.UI;
using ScheduleOne.UI.Compass;
using ScheduleOne.UI.Phone;
using ScheduleOne.UI.Phone.ContactsApp;
using ScheduleOne.UI.Phone.Messages;
using ScheduleOne.UI.Phone.ProductManagerApp;
using UnityEngine;
using NPC = ScheduleOne.NPCs.NPC;

namespace BigPimpinHost;

public static class MainSceneBuilder
{
    /// <summary>
    /// Used both by AddDeadDrop, which places the dead drop here, and by NamedPlace for the name
    /// "deaddrop".
    /// </summary>
    public static readonly Vector3 DeadDropPosition = new(-130.6f, -3f, 79.5f);
    /// <summary>
    /// Door of the tattoo shop and the spot NamedPlace returns for "brothel"; AddTattooShop puts
    /// the shop object 4 units toward -x of it, at (-135.4, -3, 80.5), and the door's access point
    /// 1 unit toward -z, at (-131.4, -3, 79.5).
    /// </summary>
    public static readonly Vector3 BrothelDoor = new(-131.4f, -3f, 80.5f);
    /// <summary>
    /// World position at which AddPlayer creates the Player object.
    /// </summary>
    public static readonly Vector3 PlayerStart = new(-100f, -3f, 60f);

    // Extra content that feature files add to the scene (called after the base content is built).
    public static readonly List<Action> Extras = new();

    /// <summary>
    /// Builds in a fixed order: the manager components come first, because AddProduct reaches
    /// ProductManager through NetworkSingleton and the contacts step reaches ContactsApp through
    /// PlayerSingleton. Then come items, player, NPCs, dead drop and shop, and finally the Extras
    /// delegates, so NPCs that extras add also end up in the contact list.
    /// </summary>
    public static void Build()
    {
        // One GameObject carries every manager component.
        var managers = new GameObject("Managers");
        // The item registry outlives scene loads, as the game's does (the mod registers its products once).
        if (Singleton<Registry>.Instance == null) UnityEngine.Object.DontDestroyOnLoad(new GameObject("Registry").AddComponent<Registry>());
        // The region centres are assigned as a whole new dictionary, replacing whatever the Map
        // component held.
        managers.AddComponent<Map>().RegionCenters = new Dictionary<EMapRegion, Vector3>
        {
            { EMapRegion.Northtown, new Vector3(-20f, 0f, 80f) },
            { EMapRegion.Westville, new Vector3(-140f, 0f, 70f) },
            { EMapRegion.Downtown, new Vector3(20f, 0f, 0f) },
            { EMapRegion.Docks, new Vector3(-60f, 0f, -60f) },
            { EMapRegion.Suburbia, new Vector3(80f, 0f, -40f) },
            { EMapRegion.Uptown, new Vector3(100f, 0f, 60f) },
        };
        var time = managers.AddComponent<TimeManager>();
        // The clock starts at 800 on day 0; read as hhmm, the way DealWindowInfo.GetWindow reads
        // it, that time falls in the Morning window (600 up to 1200).
        time.CurrentTime = 800;
        time.ElapsedDays = 0;
        managers.AddComponent<NPCManager>();
        managers.AddComponent<MoneyManager>();
        managers.AddComponent<ProductManager>();
        managers.AddComponent<ProductIconManager>();
        managers.AddComponent<QuestManager>();
        managers.AddComponent<NotificationsManager>();
        managers.AddComponent<StorageMenu>();
        managers.AddComponent<CompassManager>();
        managers.AddComponent<SaveManager>();
        managers.AddComponent<LoadManager>();
        managers.AddComponent<ScheduleOne.Law.CurfewManager>();
        managers.AddComponent<ScheduleOne.Law.CheckpointManager>();

        AddItems();
        AddPlayer();
        AddNpcs();
        AddDeadDrop();
        AddTattooShop();
        // Extras is static and never cleared here, so each Build call runs every registered
        // delegate again, in the order they were added.
        foreach (var extra in Extras) extra();
        // Runs after all NPCs and extras exist; null entries of NPCManager.NPCRegistry are
        // skipped, and every other NPC becomes a contact in the phone's ContactsApp.
        PlayerSingleton<ContactsApp>.Instance.SceneContacts.AddRange(NPCManager.NPCRegistry.Where(n => n != null));
    }

    /// <summary>
    /// Registers the baggie packaging before the products, because each product lists it as its
    /// only valid packaging, then registers cash with a stack limit of 1.
    /// </summary>
    private static void AddItems()
    {
        var registry = Singleton<Registry>.Instance;
        var baggie = ScriptableObject.CreateInstance<PackagingDefinition>();
        baggie.ID = "baggie";
        baggie.Name = "Baggie";
        registry.AddToRegistry(baggie);
        AddProduct("ogkush", "OG Kush", 35f, 38f, EDrugType.Marijuana, baggie);
        AddProduct("cocaine", "Cocaine", 150f, 150f, EDrugType.Cocaine, baggie);
        var cash = ScriptableObject.CreateInstance<CashDefinition>();
        cash.ID = "cash";
        cash.Name = "Cash";
        cash.StackLimit = 1;
        registry.AddToRegistry(cash);
    }

    /// <summary>
    /// Creates a product definition with a single drug type and registers it twice, with the item
    /// Registry and with ProductManager; OG Kush gets base price 35 and market value 38, cocaine
    /// 150 for both.
    /// </summary>
    private static void AddProduct(string id, string name, float basePrice, float marketValue, EDrugType type, PackagingDefinition packaging)
    {
        var product = ScriptableObject.CreateInstance<ProductDefinition>();
        product.ID = id;
        product.Name = name;
        product.BasePrice = basePrice;
        product.MarketValue = marketValue;
        product.DrugTypes.Add(new DrugTypeContainer { DrugType = type });
        product.ValidPackaging = new[] { packaging };
        Singleton<Registry>.Instance.AddToRegistry(product);
        NetworkSingleton<ProductManager>.Instance.AddProduct(product);
    }

    // A new object of the scene at the given place.
    public static GameObject Place(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        return go;
    }

    /// <summary>
    /// The phone is a child of the player, parented with worldPositionStays false so it keeps a
    /// zero local offset; the Phone component and its three apps share that one child object.
    /// </summary>
    private static void AddPlayer()
    {
        var player = Place("Player", PlayerStart);
        player.AddComponent<Player>();
        player.AddComponent<PlayerInventory>();
        player.AddComponent<ScheduleOne.Combat.PunchController>();
        player.AddComponent<CallManager>();
        var phone = new GameObject("Phone");
        phone.transform.SetParent(player.transform, false);
        phone.AddComponent<Phone>();
        phone.AddComponent<MessagesApp>();
        phone.AddComponent<ContactsApp>();
        phone.AddComponent<ProductManagerApp>();
    }

    /// <summary>
    /// Creates the object named "First Last" (for example "Kyle Cooley") and its "Avatar" child
    /// before the NPC component is added, so the child already exists when Unity runs the
    /// component's Awake inside AddComponent. ID, names and region are set only after AddComponent
    /// returns, so anything the component does while being added sees them unset.
    /// </summary>
    public static T AddNpc<T>(string id, string first, string last, EMapRegion region, Vector3 position) where T : NPC
    {
        var go = Place(first + " " + last, position);
        var body = new GameObject("Avatar");
        body.transform.SetParent(go.transform, false);
        body.AddComponent<ScheduleOne.AvatarFramework.Avatar>();
        var npc = go.AddComponent<T>();
        npc.ID = id;
        npc.FirstName = first;
        npc.LastName = last;
        npc.Region = region;
        return npc;
    }

    /// <summary>
    /// Three NPCs of their own classes, in Northtown and the Docks, then four plain customers:
    /// three in Westville and one Downtown.
    /// </summary>
    private static void AddNpcs()
    {
        AddNpc<ScheduleOne.NPCs.CharacterClasses.UncleNelson>("uncle_nelson", "Uncle", "Nelson", EMapRegion.Northtown, new Vector3(-30f, 0f, 90f));
        AddNpc<Supplier>("albert_hoover", "Albert", "Hoover", EMapRegion.Northtown, new Vector3(-40f, 0f, 70f));
        AddNpc<ScheduleOne.NPCs.CharacterClasses.Salvador>("salvador_moreno", "Salvador", "Moreno", EMapRegion.Docks, new Vector3(-70f, 0f, -50f));
        AddCustomer("kyle_cooley", "Kyle", "Cooley", EMapRegion.Westville, new Vector3(-150f, -3f, 60f));
        AddCustomer("jessi_waters", "Jessi", "Waters", EMapRegion.Westville, new Vector3(-160f, -3f, 85f));
        AddCustomer("tobias_wentworth", "Tobias", "Wentworth", EMapRegion.Westville, new Vector3(-120f, -3f, 50f));
        AddCustomer("peter_file", "Peter", "File", EMapRegion.Downtown, new Vector3(25f, 0f, 5f));
    }

    /// <summary>
    /// A customer is a base NPC with a Customer component added to the same object; the created
    /// Customer component is not returned.
    /// </summary>
    public static void AddCustomer(string id, string first, string last, EMapRegion region, Vector3 position)
        => AddNpc<NPC>(id, first, last, region, position).gameObject.AddComponent<Customer>();

    /// <summary>
    /// The storage entity is created first and then handed to the DeadDrop through its Storage
    /// field; the object name "DeadDrop_TopTattoo" and the display name "Alleyway behind Top
    /// Tattoo" are separate strings.
    /// </summary>
    private static void AddDeadDrop()
    {
        var go = Place("DeadDrop_TopTattoo", DeadDropPosition);
        var storage = go.AddComponent<WorldStorageEntity>();
        storage.StorageEntityName = "Dead Drop";
        var drop = go.AddComponent<DeadDrop>();
        drop.DeadDropName = "Alleyway behind Top Tattoo";
        drop.Storage = storage;
    }

    /// <summary>
    /// The door is parented first and then given its world position, so its place is BrothelDoor no
    /// matter where the shop object sits; the access point is placed the same way.
    /// </summary>
    private static void AddTattooShop()
    {
        var shop = Place("Tattoo Parlour", BrothelDoor + new Vector3(-4f, 0f, 0f));
        var door = new GameObject("Door");
        door.transform.SetParent(shop.transform, false);
        door.transform.position = BrothelDoor;
        var access = new GameObject("AccessPoint");
        access.transform.SetParent(door.transform, false);
        access.transform.position = BrothelDoor + new Vector3(0f, 0f, -1f);
        // The access point becomes the StaticDoor's AccessPoint; DoorController is added after it
        // on the same door object.
        door.AddComponent<StaticDoor>().AccessPoint = access.transform;
        door.AddComponent<DoorController>();
        var music = new GameObject("Take The Lead");
        music.transform.SetParent(shop.transform, false);
        var source = music.AddComponent<AudioSource>();
        // The clip is 44100 samples of one channel at 44100 Hz, so one second long, created
        // without streaming and with no sample data written here; it plays looped from the moment
        // the shop is built.
        source.clip = AudioClip.Create("Take The Lead", 44100, 1, 44100, false);
        source.loop = true;
        source.Play();
    }

    // Places the player can go to by name: an NPC's id, "deaddrop" or "brothel".
    public static Vector3 NamedPlace(string name)
    {
        // The two fixed names match in any letter case ("DeadDrop" works), while NPC ids below are
        // compared exactly, so "Kyle_Cooley" does not find "kyle_cooley".
        if (name.Equals("deaddrop", StringComparison.OrdinalIgnoreCase)) return DeadDropPosition;
        if (name.Equals("brothel", StringComparison.OrdinalIgnoreCase)) return BrothelDoor;
        var npc = NPCManager.NPCRegistry.FirstOrDefault(n => n != null && n.ID == name);
        // A name that matches neither keyword nor any NPC id throws ArgumentException instead of
        // returning a default.
        if (npc == null) throw new ArgumentException("no place named " + name);
        // The spot is 1 unit along +x from the NPC's current position; for kyle_cooley still at
        // its start this gives (-149, -3, 60).
        return npc.transform.position + new Vector3(1f, 0f, 0f);
    }
}
