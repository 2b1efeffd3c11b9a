// Stand-in for the game's ScheduleOne.Quests namespace (Assembly-CSharp).
using System;
using System.Collections.Generic;
using ScheduleOne.DevUtilities;
using ScheduleOne.Economy;
using ScheduleOne.Product;
using ScheduleOne.UI.Compass;
using UnityEngine;

namespace ScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed }

    public partial class QuestWindowConfig
    {
        public bool IsEnabled;
        public int WindowStartTime;
        public int WindowEndTime;

        public bool Contains(int hhmm)
        {
            if (!IsEnabled) return true;
            if (WindowStartTime <= WindowEndTime) return hhmm >= WindowStartTime && hhmm < WindowEndTime;
            return hhmm >= WindowStartTime || hhmm < WindowEndTime;
        }
    }

    public partial class SystemTrigger
    {
        public Action Trigger;
    }

    public partial class QuestEntry : MonoBehaviour
    {
        public string Title = string.Empty;
        public EQuestState State = EQuestState.Inactive;
        public Transform PoILocation;
        public CompassManager.Element compassElement;
        public event Action onStateChanged;

        /// <summary>
        /// The network flag is ignored in this stub, so only the local state changes and listeners
        /// are told; the game also sends the new state over the network when the flag is true.
        /// </summary>
        public void SetState(EQuestState state, bool network = true)
        {
            State = state;
            onStateChanged?.Invoke();
        }

        public void Begin() => SetState(EQuestState.Active);
        public void Complete() => SetState(EQuestState.Completed);
    }

    public partial class Quest : MonoBehaviour
    {
        public static List<Quest> Quests = new List<Quest>();

        public string GUID = Guid.NewGuid().ToString();
        public string title = string.Empty;
        public string Description = string.Empty;
        public List<QuestEntry> Entries = new List<QuestEntry>();
        public EQuestState State { get; protected set; } = EQuestState.Inactive;
        public bool IsTracked { get; protected set; }

        public string GetQuestTitle() => title;

        protected virtual void Awake()
        {
            if (!Quests.Contains(this)) Quests.Add(this);
        }

        protected virtual void OnDestroy()
        {
            Quests.Remove(this);
        }

        public QuestEntry AddEntry(string entryTitle)
        {
            GameObject go = new GameObject(entryTitle);
            go.transform.SetParent(transform, false);
            QuestEntry entry = go.AddComponent<QuestEntry>();
            entry.Title = entryTitle;
            Entries.Add(entry);
            return entry;
        }

        public virtual void Begin() => SetQuestState(EQuestState.Active);
        public virtual void Complete() => SetQuestState(EQuestState.Completed);

        public virtual void SetQuestState(EQuestState state, bool network = true)
        {
            State = state;
        }

        public virtual void SetIsTracked(bool tracked)
        {
            IsTracked = tracked;
        }
    }

    public partial class ContractInfo
    {
        public float Payment;
        public ProductList Products;
        public string DeliveryLocationGUID;
        public QuestWindowConfig DeliveryWindow;
        public int ExpiresAfter;
        public bool IsCounterOffer;
        public DeliveryLocation DeliveryLocation { get; set; }

        /// <summary>
        /// This stub drops the expires and pickupScheduleIndex arguments, which the game's
        /// ContractInfo keeps as fields.
        /// </summary>
        public ContractInfo(float payment, ProductList products, string deliveryLocationGUID, QuestWindowConfig deliveryWindow,
            bool expires, int expiresAfter, int pickupScheduleIndex, bool isCounterOffer)
        {
            Payment = payment;
            Products = products;
            DeliveryLocationGUID = deliveryLocationGUID;
            DeliveryWindow = deliveryWindow;
            ExpiresAfter = expiresAfter;
            IsCounterOffer = isCounterOffer;
        }
    }

    public partial class Contract : Quest
    {
        public static List<Contract> Contracts = new List<Contract>();

        public Customer Customer;
        public ProductList ProductList = new ProductList();
        public float Payment;
        public DeliveryLocation DeliveryLocation;
        public QuestWindowConfig DeliveryWindow = new QuestWindowConfig();
        public int ExpiresAfter;

        protected override void Awake()
        {
            base.Awake();
            Contracts.Add(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Contracts.Remove(this);
        }

        public void InitializeContract(ContractInfo info, Customer customer)
        {
            Customer = customer;
            ProductList = info.Products ?? new ProductList();
            Payment = info.Payment;
            DeliveryLocation = info.DeliveryLocation;
            DeliveryWindow = info.DeliveryWindow ?? new QuestWindowConfig();
            ExpiresAfter = info.ExpiresAfter;
            title = "Deal for " + (customer != null && customer.NPC != null ? customer.NPC.FullName : "customer");
            Description = ProductList.GetCommaSeperatedString();
        }

        /// <summary>
        /// The body is empty in this stub, so nothing is paid, unlike the game, which pays the
        /// contract's payment and bonus to the player.
        /// </summary>
        public void SubmitPayment(float bonusTotal) { }
    }

    public partial class QuestManager : NetworkSingleton<QuestManager> { }
}
