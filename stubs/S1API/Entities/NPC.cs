// Stand-in for the modding library's custom NPC base (S1API.Entities.NPC) and its prefab builder, inventory and actions.
using System.Collections.Generic;
using S1API.Entities.Actions;
using S1API.Internal;
using S1API.Internal.Abstraction;
using UnityEngine;
using GameNPC = ScheduleOne.NPCs.NPC;

namespace S1API.Entities
{
    public abstract partial class NPC : Saveable
    {
        // Every live wrapper, in construction order.
        internal static readonly List<NPC> All = new List<NPC>();

        public GameNPC S1NPC { get; }
        public string ID { get; }
        public GameObject gameObject => S1NPC != null ? S1NPC.gameObject : null;
        public virtual bool IsPhysical => false;
        public virtual bool IsDealer => false;
        public NPCAppearance Appearance { get; }
        public NPCInventory Inventory { get; }
        public NPCSmoking Smoking { get; } = new NPCSmoking();
        public NPCDrinking Drinking { get; } = new NPCDrinking();
        public NPCItemHolding ItemHolding { get; } = new NPCItemHolding();

        private Sprite _icon;
        public Sprite Icon
        {
            get => _icon;
            set { _icon = value; ApplyMugshot(); }
        }

        protected NPC()
        {
            var builder = new NPCPrefabBuilder();
            ConfigurePrefab(builder);
            ID = builder.Id;
            _icon = builder.Icon;
            Drinking.Available = builder.Drinking;
            ItemHolding.Available = builder.ItemHolding;
            Smoking.Owner = this;
            S1NPC = Lifecycle.SpawnGameNpc(builder, out bool isNew);
            Appearance = new NPCAppearance(this);
            Inventory = new NPCInventory(this);
            ApplyMugshot();
            All.Add(this);
            if (isNew) Lifecycle.QueueCreated(this);
        }

        protected virtual void ConfigurePrefab(NPCPrefabBuilder builder) { }

        public void RefreshMessagingIcons()
        {
            ApplyMugshot();
        }

        private void ApplyMugshot()
        {
            if (S1NPC != null && _icon != null) S1NPC.NPCData.Appearance.Mugshot = _icon;
        }

        public static NPC Get(string id)
        {
            foreach (var npc in All)
                if (npc.S1NPC != null && npc.ID == id) return npc;
            return null;
        }
    }

    public partial class NPCPrefabBuilder
    {
        public string Id { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public Sprite Icon { get; private set; }
        public Vector3 SpawnPosition { get; private set; }
        public bool Drinking { get; private set; }
        public bool ItemHolding { get; private set; }

        public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName)
        {
            Id = id; FirstName = firstName; LastName = lastName;
            return this;
        }

        public NPCPrefabBuilder WithIcon(Sprite icon) { Icon = icon; return this; }
        public NPCPrefabBuilder WithSpawnPosition(Vector3 position) { SpawnPosition = position; return this; }
        public NPCPrefabBuilder EnsureDrinking(string drinkEquippablePath = null) { Drinking = true; return this; }
        public NPCPrefabBuilder EnsureItemHolding(string equippablePath = null) { ItemHolding = true; return this; }
    }

    public partial class NPCInventory
    {
        private readonly NPC _owner;
        internal NPCInventory(NPC owner) { _owner = owner; }

        public void EnsureInitialized()
        {
            var go = _owner.gameObject;
            if (go != null && go.GetComponent<ScheduleOne.NPCs.NPCInventory>() == null)
                go.AddComponent<ScheduleOne.NPCs.NPCInventory>();
        }
    }
}

namespace S1API.Entities.Actions
{
    public abstract partial class NPCAction
    {
        // Set by the prefab builder; an action that was never set up does nothing.
        public bool Available { get; internal set; }
        public virtual bool IsActive { get; private set; }
        public virtual void Begin() { if (Available) IsActive = true; }
        public virtual void End() { IsActive = false; }
    }

    public partial class NPCSmoking : NPCAction { }
    public partial class NPCDrinking : NPCAction { }
    public partial class NPCItemHolding : NPCAction { }
}
