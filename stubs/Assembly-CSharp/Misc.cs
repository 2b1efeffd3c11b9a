// Stand-in for the game's ScheduleOne.Money, ScheduleOne.ScriptableObjects and ScheduleOne.ObjectScripts namespaces (Assembly-CSharp).
using System;
using ScheduleOne.DevUtilities;
using ScheduleOne.ItemFramework;
using UnityEngine;
using UnityEngine.Events;

namespace ScheduleOne.Money
{
    public partial class Transaction
    {
        public string transaction_Name;
        public float unit_Amount;
        public float quantity;

        public Transaction(string name, float unitAmount, float quantity)
        {
            transaction_Name = name;
            unit_Amount = unitAmount;
            this.quantity = quantity;
        }
    }

    // The player's cash on hand and online (bank) balance.
    public partial class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float onlineBalance;

        public Action<float> onCashChanged;
        public Action<Transaction> onTransaction;

        public float cashBalance { get; private set; }

        /// <summary>
        /// visualizeChange and playCashSound are ignored and the cash is a plain field, whereas the
        /// game keeps cash in the local player's inventory and shows the change on screen.
        /// </summary>
        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
        {
            cashBalance = Mathf.Max(0f, cashBalance + change);
            onCashChanged?.Invoke(change);
        }

        public void CreateOnlineTransaction(string _transaction_Name, float _unit_Amount, float _quantity, string _transaction_Note)
        {
            onlineBalance += _unit_Amount * _quantity;
            onTransaction?.Invoke(new Transaction(_transaction_Name, _unit_Amount, _quantity));
        }

        public CashInstance GetCashInstance(float amount)
        {
            var definition = Registry.GetItem("cash");
            var cash = new CashInstance(definition, 1);
            cash.SetBalance(amount);
            return cash;
        }
    }

    public partial class ATM : MonoBehaviour { }
}

namespace ScheduleOne.ObjectScripts
{
    public partial class VendingMachine : MonoBehaviour { }
}

namespace ScheduleOne.ScriptableObjects
{
    public partial class CallerID : ScriptableObject
    {
        public string Name;
        public Sprite ProfilePicture;
    }

    public partial class PhoneCallData : ScriptableObject
    {
        [Serializable]
        public partial class Stage
        {
            public string Text;
            public ScheduleOne.Quests.SystemTrigger[] OnStartTriggers = new ScheduleOne.Quests.SystemTrigger[0];
            public ScheduleOne.Quests.SystemTrigger[] OnDoneTriggers = new ScheduleOne.Quests.SystemTrigger[0];
        }

        public CallerID CallerID;
        public Stage[] Stages = new Stage[0];
        public UnityEvent onCallCompleted = new UnityEvent();
    }
}
