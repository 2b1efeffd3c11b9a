// Stand-in for the game's ScheduleOne.Economy namespace (Assembly-CSharp).
using System;
using System.Collections.Generic;
using ScheduleOne.DevUtilities;
using ScheduleOne.ItemFramework;
using ScheduleOne.Messaging;
using ScheduleOne.Money;
using ScheduleOne.NPCs;
using ScheduleOne.Product;
using ScheduleOne.Quests;
using ScheduleOne.Storage;
using ScheduleOne.UI.Handover;
using UnityEngine;

namespace ScheduleOne.Economy
{
    public enum EDealWindow { Morning, Afternoon, Night, LateNight }

    public static partial class DealWindowInfo
    {
        public static int GetStartTime(EDealWindow window)
        {
            switch (window)
            {
                case EDealWindow.Morning: return 600;
                case EDealWindow.Afternoon: return 1200;
                case EDealWindow.Night: return 1800;
                default: return 0;
            }
        }

        public static int GetEndTime(EDealWindow window)
        {
            switch (window)
            {
                case EDealWindow.Morning: return 1200;
                case EDealWindow.Afternoon: return 1800;
                case EDealWindow.Night: return 2400;
                default: return 600;
            }
        }

        public static EDealWindow GetWindow(int hhmm)
        {
            if (hhmm < 600) return EDealWindow.LateNight;
            if (hhmm < 1200) return EDealWindow.Morning;
            if (hhmm < 1800) return EDealWindow.Afternoon;
            return EDealWindow.Night;
        }
    }

    public partial class Customer : MonoBehaviour
    {
        public static List<Customer> UnlockedCustomers = new List<Customer>();

        private NPC _npc;
        public NPC NPC => _npc ?? (_npc = GetComponent<NPC>());

        public Contract CurrentContract { get; set; }
        public ContractInfo OfferedContractInfo { get; set; }
        public bool IsAwaitingDelivery { get; protected set; }
        public bool IsAttendingDeal { get; protected set; }

        protected virtual void Awake()
        {
            UnlockedCustomers.Add(this);
        }

        protected virtual void OnDestroy()
        {
            UnlockedCustomers.Remove(this);
        }

        protected virtual void Update()
        {
            UpdateDealAttendance();
        }

        public void SetIsAwaitingDelivery(bool awaiting)
        {
            IsAwaitingDelivery = awaiting;
        }

        public virtual void OfferContract(ContractInfo info)
        {
            if (info == null) return;
            OfferedContractInfo = info;
            NotifyPlayerOfContract(info);
        }

        public virtual void OfferContractToDealer(ContractInfo info, Dealer dealer)
        {
            if (info == null || dealer == null) return;
            OfferedContractInfo = null;
            dealer.AddOfferedContract(this, info);
        }

        public virtual void NotifyPlayerOfContract(ContractInfo contract)
        {
            MSGConversation conversation = NPC != null ? NPC.MSGConversation : null;
            if (conversation == null) return;
            string text = "Looking for " + (contract.Products != null ? contract.Products.GetCommaSeperatedString() : "product") +
                          ", I'll pay $" + Mathf.RoundToInt(contract.Payment);
            conversation.SendMessage(new Message(text, Message.ESenderType.Other), true, false);
            conversation.ShowResponses(new List<Response>
            {
                new Response("Accept", AcceptOfferedContract),
                new Response("Counter-offer", CounterOfferClicked),
                new Response("Reject", ContractRejected)
            }, 0f, true);
        }

        public void AcceptOfferedContract()
        {
            if (OfferedContractInfo == null) return;
            int now = NetworkSingleton<ScheduleOne.GameTime.TimeManager>.Instance != null ? NetworkSingleton<ScheduleOne.GameTime.TimeManager>.Instance.CurrentTime : 600;
            Contract contract = ContractAccepted(DealWindowInfo.GetWindow(now), true, null);
            if (contract != null) PlayContractAcceptedReaction();
        }

        public virtual Contract ContractAccepted(EDealWindow window, bool trackContract, Dealer dealer = null)
        {
            ContractInfo info = OfferedContractInfo;
            if (info == null) return null;
            OfferedContractInfo = null;

            if (info.DeliveryLocation == null) info.DeliveryLocation = DeliveryLocation.FindByGUID(info.DeliveryLocationGUID);
            if (info.DeliveryWindow == null || !info.DeliveryWindow.IsEnabled)
            {
                info.DeliveryWindow = new QuestWindowConfig
                {
                    IsEnabled = true,
                    WindowStartTime = DealWindowInfo.GetStartTime(window),
                    WindowEndTime = DealWindowInfo.GetEndTime(window)
                };
            }

            GameObject go = new GameObject("Contract_" + (NPC != null ? NPC.ID : name));
            Contract contract = go.AddComponent<Contract>();
            contract.InitializeContract(info, this);
            contract.SetIsTracked(trackContract);
            CurrentContract = contract;
            SetIsAwaitingDelivery(true);
            contract.Begin();
            return contract;
        }

        public virtual void PlayContractAcceptedReaction()
        {
            MSGConversation conversation = NPC != null ? NPC.MSGConversation : null;
            if (conversation == null || CurrentContract == null) return;
            conversation.SendMessage(new Message("Deal. See you there.", Message.ESenderType.Other), false, false);
        }

        public virtual void CounterOfferClicked()
        {
            if (OfferedContractInfo == null) return;
            OfferedContractInfo.IsCounterOffer = true;
        }

        public virtual void ContractRejected()
        {
            OfferedContractInfo = null;
        }

        public virtual void UpdateDealAttendance()
        {
            Contract contract = CurrentContract;
            var time = NetworkSingleton<ScheduleOne.GameTime.TimeManager>.Instance;
            bool attend = contract != null && contract.State == EQuestState.Active && time != null &&
                          contract.DeliveryWindow != null && contract.DeliveryWindow.Contains(time.CurrentTime);
            var behaviour = NPC != null && NPC.Behaviour != null ? NPC.Behaviour.CustomerAttendDealBehaviour : null;
            if (attend && !IsAttendingDeal && behaviour != null)
            {
                behaviour._location = contract.DeliveryLocation;
                behaviour.Activate();
            }
            else if (!attend && IsAttendingDeal && behaviour != null && behaviour.Active)
            {
                behaviour.Deactivate();
            }
            IsAttendingDeal = attend;
        }

        public void OpenHandover()
        {
            if (CurrentContract == null) return;
            var screen = Singleton<HandoverScreen>.Instance;
            if (screen == null) return;
            screen.Open(CurrentContract, this, HandoverScreen.EMode.Contract, HandoverClosed);
        }

        public void HandoverClosed(HandoverScreen.EHandoverOutcome outcome, List<ItemInstance> items, float price)
        {
            if (CurrentContract == null) return;
            ProcessHandoverServerSide(outcome, items, true, price, CurrentContract.ProductList, 1f, null);
        }

        public virtual void ProcessHandoverServerSide(HandoverScreen.EHandoverOutcome outcome, List<ItemInstance> items, bool handoverByPlayer,
            float totalPayment, ProductList expectedProducts, float satisfaction, Dealer dealer = null)
        {
            Contract contract = CurrentContract;
            if (contract == null || contract.State != EQuestState.Active) return;
            if (totalPayment != 0f && handoverByPlayer)
            {
                var money = NetworkSingleton<MoneyManager>.Instance;
                if (money != null) money.ChangeCashBalance(totalPayment, true, true);
            }
            contract.SubmitPayment(totalPayment - contract.Payment);
            contract.Complete();
            CurrentContractEnded(EQuestState.Completed);
        }

        public virtual void CurrentContractEnded(EQuestState outcome)
        {
            CurrentContract = null;
            IsAttendingDeal = false;
            SetIsAwaitingDelivery(false);
        }
    }

    public partial class Dealer : NPC
    {
        public List<ContractInfo> OfferedContracts = new List<ContractInfo>();

        public void AddOfferedContract(Customer customer, ContractInfo info)
        {
            OfferedContracts.Add(info);
        }
    }

    public partial class Supplier : NPC
    {
        public bool DeliveriesEnabled { get; set; }
    }

    public partial class DeliveryLocation : MonoBehaviour
    {
        public static List<DeliveryLocation> AllLocations = new List<DeliveryLocation>();

        public string LocationName { get; set; }
        public string LocationDescription { get; set; }
        public string StaticGUID { get; set; }
        public Transform CustomerStandPoint { get; set; }
        public Guid GUID { get; protected set; }

        protected virtual void Awake()
        {
            if (!AllLocations.Contains(this)) AllLocations.Add(this);
        }

        protected virtual void OnDestroy()
        {
            AllLocations.Remove(this);
        }

        public void SetGUID(Guid guid)
        {
            GUID = guid;
        }

        public static DeliveryLocation FindByGUID(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            foreach (var loc in AllLocations)
            {
                if (loc == null) continue;
                if (string.Equals(loc.GUID.ToString(), guid, StringComparison.OrdinalIgnoreCase)) return loc;
            }
            return null;
        }
    }

    public partial class DeadDrop : MonoBehaviour
    {
        public static List<DeadDrop> DeadDrops = new List<DeadDrop>();

        public string DeadDropName = "Dead Drop";
        public WorldStorageEntity Storage;
        public ScheduleOne.Map.POI PoI;
        public Guid GUID { get; } = Guid.NewGuid();

        protected virtual void Awake()
        {
            if (!DeadDrops.Contains(this)) DeadDrops.Add(this);
        }

        protected virtual void OnDestroy()
        {
            DeadDrops.Remove(this);
        }
    }
}
