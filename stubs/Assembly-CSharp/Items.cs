// Stand-in for the game's item namespaces ScheduleOne.ItemFramework, ScheduleOne.Product(.Packaging), ScheduleOne.Storage, ScheduleOne.Effects and ScheduleOne.Registry (Assembly-CSharp).
using System;
using System.Collections.Generic;
using ScheduleOne.DevUtilities;
using ScheduleOne.ItemFramework;
using ScheduleOne.Product;
using ScheduleOne.Product.Packaging;
using UnityEngine;

namespace ScheduleOne.ItemFramework
{
    public enum EQuality { Trash, Poor, Standard, Premium, Heavenly }

    public partial class ItemDefinition : ScheduleOne.Core.Items.Framework.BaseItemDefinition
    {
        public float BasePurchasePrice;
        public ScriptableObject Equippable;
        public GameObject StoredItem;
        public GameObject StationItem;
        public List<string> ShopCategories = new List<string>();

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public partial class StorableItemDefinition : ItemDefinition { }

    public partial class QualityItemDefinition : StorableItemDefinition
    {
        public EQuality DefaultQuality = EQuality.Standard;
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new QualityItemInstance(this, quantity, DefaultQuality);
    }

    public partial class PropertyItemDefinition : QualityItemDefinition
    {
        public List<ScheduleOne.Effects.Effect> Properties = new List<ScheduleOne.Effects.Effect>();
    }

    public partial class ItemInstance
    {
        public ItemDefinition Definition;
        public int Quantity;

        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }

        public string ID => Definition != null ? Definition.ID : null;
        public string Name => Definition != null ? Definition.Name : null;
        public int StackLimit => Definition != null ? Definition.StackLimit : 1;

        public virtual ItemInstance GetCopy(int overrideQuantity = -1) => new ItemInstance(Definition, overrideQuantity < 0 ? Quantity : overrideQuantity);
        public virtual bool CanStackWith(ItemInstance other) => other != null && other.ID == ID && other.GetType() == GetType();
    }

    public partial class QualityItemInstance : ItemInstance
    {
        public EQuality Quality = EQuality.Standard;

        public QualityItemInstance(ItemDefinition definition, int quantity, EQuality quality) : base(definition, quantity) { Quality = quality; }

        public void SetQuality(EQuality quality) => Quality = quality;
        public override ItemInstance GetCopy(int overrideQuantity = -1) => new QualityItemInstance(Definition, overrideQuantity < 0 ? Quantity : overrideQuantity, Quality);
        public override bool CanStackWith(ItemInstance other) => base.CanStackWith(other) && ((QualityItemInstance)other).Quality == Quality;
    }

    public partial class CashInstance : ItemInstance
    {
        public float Balance;

        public CashInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }

        public void SetBalance(float balance) => Balance = balance;
        public void ChangeBalance(float change) => SetBalance(Balance + change);
        public override ItemInstance GetCopy(int overrideQuantity = -1) => new CashInstance(Definition, 1) { Balance = Balance };
        public override bool CanStackWith(ItemInstance other) => other is CashInstance;
    }

    public partial interface IItemSlotOwner
    {
        List<ItemSlot> ItemSlots { get; }
    }

    public partial class ItemSlot
    {
        public ItemInstance ItemInstance { get; protected set; }

        public ItemSlot(IItemSlotOwner owner) { owner.ItemSlots.Add(this); }

        /// <summary>
        /// The _internal flag is ignored and this stub only swaps the stored reference, whereas the
        /// game's slot also raises its change events and replicates the new contents to other
        /// clients when the flag is false.
        /// </summary>
        public virtual void SetStoredItem(ItemInstance instance, bool _internal = false)
        {
            ItemInstance = instance;
        }

        public virtual void ClearStoredInstance(bool _internal = false)
        {
            ItemInstance = null;
        }

        public virtual void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null) return;
            int quantity = ItemInstance.Quantity + change;
            if (quantity <= 0) { ClearStoredInstance(_internal); return; }
            ItemInstance.Quantity = quantity;
        }

        /// <summary>
        /// Empty in this stub, so nothing is sent anywhere; the game's slot sends its current
        /// contents to other clients here.
        /// </summary>
        public virtual void ReplicateStoredInstance() { }

        public int GetCapacityForItem(ItemInstance item)
        {
            if (item == null) return 0;
            if (ItemInstance == null) return item.StackLimit;
            return ItemInstance.CanStackWith(item) ? Math.Max(0, ItemInstance.StackLimit - ItemInstance.Quantity) : 0;
        }

        public void InsertItem(ItemInstance item)
        {
            if (ItemInstance == null) SetStoredItem(item.GetCopy());
            else ChangeQuantity(item.Quantity);
        }
    }
}

namespace ScheduleOne.Effects
{
    public partial class Effect : ScriptableObject { }

    public partial class Seizure : Effect { }
}

namespace ScheduleOne.Product.Packaging
{
    public partial class PackagingDefinition : StorableItemDefinition { }
}

namespace ScheduleOne.Product
{
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine, Shrooms, Heroin }

    public partial class DrugTypeContainer
    {
        public EDrugType DrugType;
    }

    public partial class ProductDefinition : PropertyItemDefinition
    {
        public float BasePrice = 10f;
        public float MarketValue = 10f;
        public float BaseAddictiveness;
        public float CombatUtility;
        public List<DrugTypeContainer> DrugTypes = new List<DrugTypeContainer>();
        public PackagingDefinition[] ValidPackaging = new PackagingDefinition[0];
        public ScriptableObject FunctionalProduct;

        public EDrugType DrugType => DrugTypes != null && DrugTypes.Count > 0 ? DrugTypes[0].DrugType : EDrugType.Marijuana;

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity, DefaultQuality, null);
    }

    public partial class ProductItemInstance : QualityItemInstance
    {
        public PackagingDefinition AppliedPackaging;

        public ProductItemInstance(ItemDefinition definition, int quantity, EQuality quality, PackagingDefinition packaging) : base(definition, quantity, quality)
        {
            AppliedPackaging = packaging;
        }

        public override ItemInstance GetCopy(int overrideQuantity = -1) => new ProductItemInstance(Definition, overrideQuantity < 0 ? Quantity : overrideQuantity, Quality, AppliedPackaging);
        public override bool CanStackWith(ItemInstance other) => base.CanStackWith(other) && ((ProductItemInstance)other).AppliedPackaging == AppliedPackaging;
    }

    public partial class ProductList
    {
        public partial class Entry
        {
            public string ProductID;
            public EQuality Quality;
            public int Quantity;

            public Entry() { }
            public Entry(string productID, EQuality quality, int quantity) { ProductID = productID; Quality = quality; Quantity = quantity; }
        }

        public List<Entry> entries = new List<Entry>();

        public string GetCommaSeperatedString()
        {
            var parts = new List<string>();
            foreach (var entry in entries)
            {
                var def = Registry.GetItem(entry.ProductID);
                parts.Add(entry.Quantity + "x " + (def != null ? def.Name : entry.ProductID));
            }
            return string.Join(", ", parts);
        }
    }

    public partial class ProductManager : NetworkSingleton<ProductManager>
    {
        public static List<ProductDefinition> DiscoveredProducts = new List<ProductDefinition>();
        public static List<ProductDefinition> ListedProducts = new List<ProductDefinition>();

        public List<ProductDefinition> AllProducts = new List<ProductDefinition>();
        public Dictionary<ProductDefinition, float> ProductPrices = new Dictionary<ProductDefinition, float>();

        public override void Awake()
        {
            base.Awake();
            DiscoveredProducts = new List<ProductDefinition>();
            ListedProducts = new List<ProductDefinition>();
        }

        public void AddProduct(ProductDefinition definition)
        {
            if (definition == null || AllProducts.Contains(definition)) return;
            AllProducts.Add(definition);
            if (!ProductPrices.ContainsKey(definition)) ProductPrices[definition] = definition.MarketValue;
        }

        public void DiscoverProduct(string productID)
        {
            var def = Registry.GetItem(productID) as ProductDefinition;
            if (def != null && !DiscoveredProducts.Contains(def)) DiscoveredProducts.Add(def);
        }

        public void SetProductListed(string productID, bool listed)
        {
            var def = Registry.GetItem(productID) as ProductDefinition;
            if (def == null) return;
            if (listed && !ListedProducts.Contains(def)) ListedProducts.Add(def);
            if (!listed) ListedProducts.Remove(def);
        }

        public void SetPrice(string productID, float value)
        {
            var def = Registry.GetItem(productID) as ProductDefinition;
            if (def != null) ProductPrices[def] = value;
        }

        public float GetPrice(ProductDefinition definition)
        {
            if (definition == null) return 0f;
            return ProductPrices.TryGetValue(definition, out float price) ? price : definition.MarketValue;
        }

        public virtual string GetSaveString()
        {
            var lines = new List<string>();
            foreach (var def in DiscoveredProducts) if (def != null) lines.Add("discovered " + def.ID);
            foreach (var def in ListedProducts) if (def != null) lines.Add("listed " + def.ID);
            foreach (var def in DiscoveredProducts) if (def != null) lines.Add("price " + def.ID + " " + GetPrice(def).ToString(System.Globalization.CultureInfo.InvariantCulture));
            return string.Join("\n", lines);
        }

        public void Load(string saveString)
        {
            if (string.IsNullOrEmpty(saveString)) return;
            foreach (var line in saveString.Split('\n'))
            {
                var parts = line.Trim().Split(' ');
                if (parts.Length < 2) continue;
                if (parts[0] == "discovered") DiscoverProduct(parts[1]);
                else if (parts[0] == "listed") SetProductListed(parts[1], true);
                else if (parts[0] == "price" && parts.Length > 2) SetPrice(parts[1], float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }

    public partial class ProductIconManager : Singleton<ProductIconManager>
    {
        public Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        public Sprite GetIcon(string productID)
        {
            if (productID != null && Icons.TryGetValue(productID, out var icon)) return icon;
            return GenerateIcons(productID);
        }

        public Sprite GenerateIcons(string productID)
        {
            var def = Registry.GetItem(productID);
            Sprite icon = def != null ? def.Icon : null;
            if (productID != null && icon != null) Icons[productID] = icon;
            return icon;
        }
    }
}

namespace ScheduleOne.Storage
{
    public partial class StorageEntity : MonoBehaviour, IItemSlotOwner
    {
        public string StorageEntityName = "Storage";
        public string StorageEntitySubtitle = string.Empty;
        public int SlotCount = 5;
        public List<ItemSlot> ItemSlots { get; } = new List<ItemSlot>();
        public bool IsOpened { get; protected set; }

        public void EnsureSlots()
        {
            while (ItemSlots.Count < SlotCount) new ItemSlot(this);
        }

        public virtual void Open()
        {
            EnsureSlots();
            IsOpened = true;
        }

        public virtual void Close()
        {
            IsOpened = false;
        }

        public bool CanItemFit(ItemInstance item, int quantity = 1)
        {
            EnsureSlots();
            int capacity = 0;
            foreach (var slot in ItemSlots) capacity += slot.GetCapacityForItem(item);
            return capacity >= quantity;
        }

        /// <summary>
        /// The network flag is ignored, so the items only go into the local slots, whereas the
        /// game's storage also syncs the insert to other clients when the flag is true.
        /// </summary>
        public void InsertItem(ItemInstance item, bool network = true)
        {
            EnsureSlots();
            int remaining = item.Quantity;
            foreach (var slot in ItemSlots)
            {
                if (remaining <= 0) break;
                int room = Math.Min(remaining, slot.GetCapacityForItem(item));
                if (room <= 0) continue;
                slot.InsertItem(item.GetCopy(room));
                remaining -= room;
            }
        }
    }

    public partial class WorldStorageEntity : StorageEntity { }
}

namespace ScheduleOne
{
    public partial class Registry : Singleton<Registry>
    {
        public Dictionary<string, ItemDefinition> ItemDictionary = new Dictionary<string, ItemDefinition>(StringComparer.OrdinalIgnoreCase);

        public static ItemDefinition GetItem(string ID)
        {
            var registry = Instance;
            if (registry == null || ID == null) return null;
            return registry.ItemDictionary.TryGetValue(ID, out var def) ? def : null;
        }

        public void AddToRegistry(ItemDefinition item)
        {
            if (item == null || item.ID == null) return;
            ItemDictionary[item.ID] = item;
        }
    }
}
