// Stand-in for the game's ScheduleOne.UI namespaces (notifications, storage menu, phone and its apps, compass, handover, shops) (Assembly-CSharp).
using System;
using System.Collections.Generic;
using ScheduleOne.DevUtilities;
using ScheduleOne.Economy;
using ScheduleOne.ItemFramework;
using ScheduleOne.Product;
using ScheduleOne.Quests;
using ScheduleOne.Storage;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleOne.UI
{
    // Builds the stand-in's UI objects: a named RectTransform under a parent.
    internal static class UIObjects
    {
        internal static RectTransform NewRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
    }

    public partial class NotificationsManager : Singleton<NotificationsManager>
    {
        public partial class Notification
        {
            public string Title;
            public string Subtitle;
        }

        public List<Notification> Notifications = new List<Notification>();
        public Action<Notification> onNotification;

        /// <summary>
        /// The icon, duration and playSound arguments are ignored in this stub. The notification is
        /// only added to Notifications and passed to onNotification, unlike the game, which shows
        /// it on screen.
        /// </summary>
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
        {
            var notification = new Notification { Title = title, Subtitle = subtitle };
            Notifications.Add(notification);
            onNotification?.Invoke(notification);
        }
    }

    public partial class StorageMenu : Singleton<StorageMenu>
    {
        public bool IsOpen { get; protected set; }
        public IItemSlotOwner OpenedOwner { get; protected set; }
        public StorageEntity OpenedStorageEntity { get; protected set; }
        public string TitleLabel;
        public string SubtitleLabel;

        public void Open(IItemSlotOwner owner, string title, string subtitle, StorageEntity entity = null)
        {
            OpenedOwner = owner;
            OpenedStorageEntity = entity;
            TitleLabel = title;
            SubtitleLabel = subtitle;
            IsOpen = true;
        }

        public void Open(StorageEntity entity)
        {
            if (entity == null) return;
            entity.Open();
            Open(entity, entity.StorageEntityName, entity.StorageEntitySubtitle, entity);
        }

        public void CloseMenu()
        {
            if (OpenedStorageEntity != null) OpenedStorageEntity.Close();
            IsOpen = false;
            OpenedOwner = null;
            OpenedStorageEntity = null;
        }
    }

    // The police body search of the player.
    public partial class BodySearchScreen : Singleton<BodySearchScreen>
    {
        public ScheduleOne.NPCs.NPC CurrentOfficer;
        public bool IsOpen { get; protected set; }

        public void StartSearch(ScheduleOne.NPCs.NPC officer)
        {
            CurrentOfficer = officer;
            IsOpen = true;
        }

        public bool IsSearchInProgress() => IsOpen;

        public void EndSearch(bool clear)
        {
            IsOpen = false;
            CurrentOfficer = null;
        }
    }

    // Where the player sells items; pays a share of each item's value.
    public partial class PawnShopInterface : MonoBehaviour
    {
        public float ValueMultiplier = 0.5f;

        public float GetItemValue(ItemInstance item)
        {
            if (item == null || item.Definition == null) return 0f;
            return item.Definition.BasePurchasePrice * item.Quantity * ValueMultiplier;
        }
    }
}

namespace ScheduleOne.UI.Shop
{
    public partial class ShopListing
    {
        public string name;
        public ItemDefinition Item;

        public float Price => Item != null ? Item.BasePurchasePrice : 0f;
    }

    public partial class ShopInterface : MonoBehaviour
    {
        public static List<ShopInterface> AllShops = new List<ShopInterface>();

        public string ShopName = "Shop";
        public string ShopCode = "shop";
        public List<ShopListing> Listings = new List<ShopListing>();
        public Cart Cart;

        public virtual void Awake()
        {
            if (!AllShops.Contains(this)) AllShops.Add(this);
            if (Cart == null) Cart = gameObject.AddComponent<Cart>();
            Cart.Shop = this;
        }

        public virtual void OnDestroy()
        {
            AllShops.Remove(this);
        }
    }

    public partial class Cart : MonoBehaviour
    {
        public ShopInterface Shop;
        public Dictionary<ShopListing, int> cartDictionary = new Dictionary<ShopListing, int>();

        public void AddItem(ShopListing listing, int quantity)
        {
            cartDictionary.TryGetValue(listing, out int current);
            cartDictionary[listing] = current + quantity;
        }

        public void ClearCart() => cartDictionary.Clear();

        public float GetTotalCost() => SumListings();

        public int GetRoundedCost() => Mathf.CeilToInt(SumListings());

        private float SumListings()
        {
            float total = 0f;
            foreach (var kv in cartDictionary) total += kv.Key.Price * kv.Value;
            return total;
        }
    }
}

namespace ScheduleOne.UI.Phone.Delivery
{
    public partial class DeliveryShop : MonoBehaviour
    {
        public ScheduleOne.UI.Shop.ShopInterface MatchingShop;
        public Dictionary<ScheduleOne.UI.Shop.ShopListing, int> cart = new Dictionary<ScheduleOne.UI.Shop.ShopListing, int>();
        public float DeliveryFee = 200f;

        public float GetCartCost()
        {
            float total = 0f;
            foreach (var kv in cart) total += kv.Key.Price * kv.Value;
            return total + (cart.Count > 0 ? DeliveryFee : 0f);
        }
    }
}

namespace ScheduleOne.UI.Phone
{
    public partial class Phone : PlayerSingleton<Phone>
    {
        public static GameObject ActiveApp { get; set; }
        public bool IsOpen { get; protected set; }

        public void SetIsOpen(bool open) => IsOpen = open;
    }

    public partial class App<T> : PlayerSingleton<T> where T : PlayerSingleton<T>
    {
        public bool isOpen { get; protected set; }

        public virtual void SetOpen(bool open)
        {
            isOpen = open;
            if (open) Phone.ActiveApp = gameObject;
            else if (Phone.ActiveApp == gameObject) Phone.ActiveApp = null;
        }
    }
}

namespace ScheduleOne.UI.Phone.ContactsApp
{
    public partial class ContactsApp : App<ContactsApp>
    {
        // The contact entries laid out in the scene (the game's own NPCs); Start lists them.
        public List<ScheduleOne.NPCs.NPC> SceneContacts = new List<ScheduleOne.NPCs.NPC>();
        public List<ScheduleOne.NPCs.NPC> ShownContacts = new List<ScheduleOne.NPCs.NPC>();

        public void Start()
        {
            ShownContacts.Clear();
            ShownContacts.AddRange(SceneContacts);
        }

        public void Update()
        {
            if (!isOpen) return;
            ShownContacts.RemoveAll(npc => npc == null);
        }
    }
}

namespace ScheduleOne.UI.Phone.ProductManagerApp
{
    public partial class ProductEntry : MonoBehaviour
    {
        public ProductDefinition Definition { get; protected set; }
        public Image Icon;

        public void Initialize(ProductDefinition definition)
        {
            Definition = definition;
            if (Icon == null) Icon = gameObject.AddComponent<Image>();
            Icon.sprite = definition != null ? Singleton<ProductIconManager>.Instance?.GetIcon(definition.ID) : null;
        }
    }

    public partial class ProductTypeContainer : MonoBehaviour
    {
        public EDrugType _drugType;
        public RectTransform _enteries;
        public RectTransform _noneDisplay;

        public EDrugType DrugType => _drugType;
        public RectTransform Enteries => _enteries;

        public void RefreshNoneDisplay()
        {
            if (_noneDisplay == null || _enteries == null) return;
            _noneDisplay.gameObject.SetActive(_enteries.childCount == 0);
        }
    }

    public partial class ProductAppDetailPanel : MonoBehaviour
    {
        public ProductDefinition ActiveProduct { get; protected set; }
        public InputField ValueLabel;
        public bool IsListedDisplayed;

        public void SetActiveProduct(ProductDefinition productDefinition)
        {
            ActiveProduct = productDefinition;
            if (ValueLabel == null)
            {
                ValueLabel = gameObject.AddComponent<InputField>();
                ValueLabel.onEndEdit.AddListener(ValueSubmitted);
            }
            ValueLabel.characterLimit = 3;
            var manager = NetworkSingleton<ProductManager>.Instance;
            float price = manager != null ? manager.GetPrice(productDefinition) : 0f;
            ValueLabel.SetTextWithoutNotify(Mathf.RoundToInt(price).ToString());
            UpdateListed();
        }

        public void ListingToggled()
        {
            if (ActiveProduct == null) return;
            var manager = NetworkSingleton<ProductManager>.Instance;
            bool listed = ProductManager.ListedProducts.Contains(ActiveProduct);
            if (manager != null) manager.SetProductListed(ActiveProduct.ID, !listed);
            UpdateListed();
        }

        public void UpdateListed()
        {
            IsListedDisplayed = ActiveProduct != null && ProductManager.ListedProducts.Contains(ActiveProduct);
        }

        public void ValueSubmitted(string value)
        {
            if (ActiveProduct == null || !float.TryParse(value, out float price)) return;
            var manager = NetworkSingleton<ProductManager>.Instance;
            if (manager != null) manager.SetPrice(ActiveProduct.ID, price);
            ValueLabel.SetTextWithoutNotify(Mathf.RoundToInt(price).ToString());
        }
    }

    public partial class ProductManagerApp : App<ProductManagerApp>
    {
        public List<ProductTypeContainer> ProductTypeContainers = new List<ProductTypeContainer>();
        public ProductAppDetailPanel DetailPanel;
        public RectTransform Content;

        public override void Awake()
        {
            base.Awake();
            if (Content == null) Content = UIObjects.NewRect("Content", transform);
            if (ProductTypeContainers.Count == 0)
            {
                foreach (EDrugType type in new[] { EDrugType.Marijuana, EDrugType.Methamphetamine, EDrugType.Cocaine, EDrugType.Shrooms })
                    ProductTypeContainers.Add(CreateSection(type));
            }
            if (DetailPanel == null) DetailPanel = UIObjects.NewRect("DetailPanel", transform).gameObject.AddComponent<ProductAppDetailPanel>();
        }

        private ProductTypeContainer CreateSection(EDrugType type)
        {
            RectTransform section = UIObjects.NewRect(type + "Section", Content);
            UIObjects.NewRect("Title", section).gameObject.AddComponent<TextMeshProUGUI>().text = type.ToString();
            RectTransform entries = UIObjects.NewRect("Entries", section);
            entries.gameObject.AddComponent<GridLayoutGroup>();
            RectTransform none = UIObjects.NewRect("None", section);
            none.gameObject.AddComponent<Text>().text = "None";
            ProductTypeContainer container = section.gameObject.AddComponent<ProductTypeContainer>();
            container._drugType = type;
            container._enteries = entries;
            container._noneDisplay = none;
            return container;
        }

        public void Start()
        {
            foreach (var definition in ProductManager.DiscoveredProducts) CreateEntry(definition);
        }

        public void CreateEntry(ProductDefinition definition)
        {
            if (definition == null) return;
            ProductTypeContainer container = null;
            foreach (var c in ProductTypeContainers) if (c != null && c.DrugType == definition.DrugType) { container = c; break; }
            if (container == null || container.Enteries == null) return;
            ProductEntry entry = UIObjects.NewRect("ProductEntry_" + definition.ID, container.Enteries).gameObject.AddComponent<ProductEntry>();
            entry.Initialize(definition);
            container.RefreshNoneDisplay();
        }

        public void SelectProduct(ProductDefinition definition)
        {
            if (DetailPanel != null) DetailPanel.SetActiveProduct(definition);
        }
    }
}

namespace ScheduleOne.UI.Compass
{
    public partial class CompassManager : Singleton<CompassManager>
    {
        public partial class Element
        {
            public bool Visible { get; set; } = true;
            public RectTransform Rect;
            public CanvasGroup Group;
            public Transform TargetTransform;
            public TextMeshProUGUI DistanceLabel;
        }

        public Transform cam;
        public float FullAlphaRange = 40f;
        public float CompassWidth = 800f;
        public float FieldOfView = 180f;
        public List<Element> elements = new List<Element>();

        public Element AddElement(Transform transform, RectTransform contentPrefab, bool visible = true)
        {
            RectTransform rect = UIObjects.NewRect("CompassElement", null);
            var element = new Element
            {
                Visible = visible,
                Rect = rect,
                Group = rect.gameObject.AddComponent<CanvasGroup>(),
                TargetTransform = transform
            };
            if (contentPrefab != null) contentPrefab.SetParent(rect, false);
            element.DistanceLabel = UIObjects.NewRect("Distance", rect).gameObject.AddComponent<TextMeshProUGUI>();
            elements.Add(element);
            return element;
        }

        public void RemoveElement(Element element, bool alsoDestroyRect = true)
        {
            if (element == null) return;
            elements.Remove(element);
            if (alsoDestroyRect && element.Rect != null) Destroy(element.Rect.gameObject);
        }

        public void GetCompassData(Vector3 worldPosition, out float angle, out float screenXOffset)
        {
            angle = 0f;
            screenXOffset = 0f;
            if (cam == null) return;
            Vector3 forward = cam.forward; forward.y = 0f;
            Vector3 direction = worldPosition - cam.position; direction.y = 0f;
            angle = Vector3.SignedAngle(forward, direction, Vector3.up);
            screenXOffset = Mathf.Clamp(angle / (FieldOfView * 0.5f), -1f, 1f) * CompassWidth * 0.5f;
        }

        public void LateUpdate()
        {
            UpdateElements();
        }

        public void UpdateElements()
        {
            foreach (var element in elements)
            {
                if (element.Rect == null) continue;
                bool show = element.Visible && element.TargetTransform != null && cam != null;
                element.Rect.gameObject.SetActive(show);
                if (!show) continue;
                GetCompassData(element.TargetTransform.position, out _, out float offset);
                element.Rect.anchoredPosition = new Vector2(offset, 0f);
                float distance = Vector3.Distance(cam.position, element.TargetTransform.position);
                if (element.Group != null) element.Group.alpha = distance <= FullAlphaRange ? 1f : 0.5f;
                if (element.DistanceLabel != null) element.DistanceLabel.text = Mathf.CeilToInt(distance) + "m";
            }
        }
    }
}

namespace ScheduleOne.UI.Handover
{
    public partial class HandoverScreen : Singleton<HandoverScreen>
    {
        public enum EMode { Contract }
        public enum EHandoverOutcome { Finalized }

        public bool IsOpen { get; protected set; }
        public Contract CurrentContract { get; protected set; }
        public float Price;

        /// <summary>
        /// The customer, mode and callback arguments are ignored in this stub, and the callback is
        /// never invoked. Opening only records the contract and its payment, unlike the game's
        /// handover screen, which reports the outcome and the handed-over items through the
        /// callback.
        /// </summary>
        public void Open(Contract contract, Customer customer, EMode mode, Action<EHandoverOutcome, List<ItemInstance>, float> callback)
        {
            CurrentContract = contract;
            Price = contract != null ? contract.Payment : 0f;
            IsOpen = true;
        }
    }
}
