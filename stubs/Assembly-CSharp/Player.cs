// Stand-in for the game's ScheduleOne.PlayerScripts and ScheduleOne.PlayerScripts.Health namespaces (Assembly-CSharp).
using System.Collections.Generic;
using ScheduleOne.ItemFramework;
using UnityEngine;

namespace ScheduleOne.PlayerScripts
{
    public partial class Player : MonoBehaviour
    {
        public static Player Local { get; set; }

        public virtual void Awake()
        {
            if (Local == null) Local = this;
        }

        public virtual void OnDestroy()
        {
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
    // Only here so the namespace src imports exists.
    public partial class PlayerHealth : MonoBehaviour { }
}
