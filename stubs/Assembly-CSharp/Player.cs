// Stand-in for the game's ScheduleOne.PlayerScripts and ScheduleOne.PlayerScripts.Health namespaces (Assembly-CSharp).
using System.Collections.Generic;
using ScheduleOne.ItemFramework;
using UnityEngine;

namespace ScheduleOne.PlayerScripts
{
    public partial class Player : FishNet.Object.NetworkBehaviour
    {
        public static Player Local { get; set; }
        public static List<Player> PlayerList = new List<Player>();

        public string PlayerName = "Player";
        public ScheduleOne.PlayerScripts.Health.PlayerHealth Health;

        public virtual void Awake()
        {
            if (!PlayerList.Contains(this)) PlayerList.Add(this);
            if (Local == null) Local = this;
            Health = GetComponent<ScheduleOne.PlayerScripts.Health.PlayerHealth>() ?? gameObject.AddComponent<ScheduleOne.PlayerScripts.Health.PlayerHealth>();
        }

        public virtual void OnDestroy()
        {
            PlayerList.Remove(this);
            if (ReferenceEquals(Local, this)) Local = null;
        }
    }

    // The local player's hotbar slots.
    public partial class PlayerInventory : ScheduleOne.DevUtilities.PlayerSingleton<PlayerInventory>, IItemSlotOwner
    {
        public int SlotCount = 9;
        public List<ItemSlot> ItemSlots { get; set; } = new List<ItemSlot>();

        public override void Awake()
        {
            base.Awake();
            while (ItemSlots.Count < SlotCount) new ItemSlot(this);
        }

        public List<ItemSlot> GetAllInventorySlots() => new List<ItemSlot>(ItemSlots);
    }
}

namespace ScheduleOne.PlayerScripts.Health
{
    public partial class PlayerHealth : MonoBehaviour
    {
        public float MaxHealth = 100f;
        public float CurrentHealth = 100f;
        public bool IsAlive => CurrentHealth > 0f;

        public void TakeDamage(float damage)
        {
            CurrentHealth = Mathf.Max(0f, CurrentHealth - damage);
        }
    }
}
