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
    public enum EQuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }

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
        public string EntryTitle = string.Empty;
        public EQuestState State = EQuestState.Inactive;
        public Quest ParentQuest;
        public Transform PoILocation;
        public CompassManager.Element compassElement;
        public event Action onStateChanged;

        public string Title => EntryTitle;

        public void SetEntryTitle(string title) { EntryTitle = title; }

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
        public static List<Quest> ActiveQuests = new List<Quest>();

        public string GUID = Guid.NewGuid().ToString();
        public string title = string.Empty;
        public string Description = string.Empty;
        public List<QuestEntry> Entries = new List<QuestEntry>();
        public Sprite IconPrefab;
        public EQuestState State { get; protected set; } = EQuestState.Inactive;
        public bool IsTracked { get; protected set; }
        public Action onQuestBegin;
        public Action<EQuestState> onQuestEnd;

        public string GetQuestTitle() => title;

        protected virtual void Awake()
        {
            if (!Quests.Contains(this)) Quests.Add(this);
        }

        protected virtual void OnDestroy()
        {
            Quests.Remove(this);
            ActiveQuests.Remove(this);
        }

        public QuestEntry AddEntry(string entryTitle)
        {
            GameObject go = new GameObject(entryTitle);
            go.transform.SetParent(transform, false);
            QuestEntry entry = go.AddComponent<QuestEntry>();
            entry.EntryTitle = entryTitle;
            entry.ParentQuest = this;
            Entries.Add(entry);
            return entry;
        }

        public virtual void Begin()
        {
            SetQuestState(EQuestState.Active);
            onQuestBegin?.Invoke();
        }

        public virtual void Complete() => End(EQuestState.Completed);
        public virtual void Fail() => End(EQuestState.Failed);
        public virtual void Expire() => End(EQuestState.Expired);
        public virtual void Cancel() => End(EQuestState.Cancelled);

        public virtual void End(EQuestState outcome)
        {
            SetQuestState(outcome);
            onQuestEnd?.Invoke(outcome);
        }

        public virtual void SetQuestState(EQuestState state, bool network = true)
        {
            State = state;
            if (state == EQuestState.Active) { if (!ActiveQuests.Contains(this)) ActiveQuests.Add(this); }
            else ActiveQuests.Remove(this);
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
        public bool Expires;
        public int ExpiresAfter;
        public int PickupScheduleIndex;
        public bool IsCounterOffer;
        public DeliveryLocation DeliveryLocation { get; set; }

        public ContractInfo() { }

        public ContractInfo(float payment, ProductList products, string deliveryLocationGUID, QuestWindowConfig deliveryWindow,
            bool expires, int expiresAfter, int pickupScheduleIndex, bool isCounterOffer)
        {
            Payment = payment;
            Products = products;
            DeliveryLocationGUID = deliveryLocationGUID;
            DeliveryWindow = deliveryWindow;
            Expires = expires;
            ExpiresAfter = expiresAfter;
            PickupScheduleIndex = pickupScheduleIndex;
            IsCounterOffer = isCounterOffer;
        }
    }

    public partial class Contract : Quest
    {
        public static List<Contract> Contracts = new List<Contract>();

        public Customer Customer;
        public Dealer Dealer;
        public ProductList ProductList = new ProductList();
        public float Payment;
        public DeliveryLocation DeliveryLocation;
        public QuestWindowConfig DeliveryWindow = new QuestWindowConfig();
        public int ExpiresAfter;
        public float SubmittedPayment { get; protected set; }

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

        public void InitializeContract(ContractInfo info, Customer customer, Dealer dealer)
        {
            Customer = customer;
            Dealer = dealer;
            ProductList = info.Products ?? new ProductList();
            Payment = info.Payment;
            DeliveryLocation = info.DeliveryLocation;
            DeliveryWindow = info.DeliveryWindow ?? new QuestWindowConfig();
            ExpiresAfter = info.ExpiresAfter;
            title = "Deal for " + (customer != null && customer.NPC != null ? customer.NPC.FullName : "customer");
            Description = ProductList.GetCommaSeperatedString();
        }

        public void SubmitPayment(float bonusTotal)
        {
            SubmittedPayment = Payment + bonusTotal;
        }
    }

    public partial class QuestManager : NetworkSingleton<QuestManager>
    {
        public List<Quest> DefaultQuests = new List<Quest>();

        public List<Quest> AllQuests => Quest.Quests;
        public List<Contract> Contracts => Contract.Contracts;

        public Quest GetQuest(string guid)
        {
            foreach (var quest in Quest.Quests) if (quest != null && quest.GUID == guid) return quest;
            return null;
        }
    }
}
