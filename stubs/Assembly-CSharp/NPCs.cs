// Stand-in for the game's ScheduleOne.NPCs namespace and its sub-namespaces (Assembly-CSharp).
using System.Collections.Generic;
using ScheduleOne.Map;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.AI;

namespace ScheduleOne.NPCs
{
    public partial class NPC : MonoBehaviour
    {
        public string ID;
        public NPCData NPCData = new NPCData();
        public EMapRegion Region;

        public NPCMovement Movement;
        public NPCHealth Health;
        public ScheduleOne.NPCs.Actions.NPCActions Actions;
        public ScheduleOne.NPCs.Behaviour.NPCBehaviour Behaviour;
        public ScheduleOne.NPCs.Responses.NPCResponses Responses;
        public ScheduleOne.NPCs.Relation.NPCRelationData RelationData = new ScheduleOne.NPCs.Relation.NPCRelationData();
        public ScheduleOne.Messaging.MSGConversation MSGConversation;
        public ScheduleOne.AvatarFramework.Avatar Avatar;
        public ScheduleOne.Dialogue.DialogueHandler DialogueHandler;

        public bool IsVisible { get; set; } = true;

        public string FirstName { get => NPCData.BasicInfo.FirstName; set => NPCData.BasicInfo.FirstName = value; }
        public string LastName { get => NPCData.BasicInfo.LastName; set => NPCData.BasicInfo.LastName = value; }
        public string FullName => NPCData.BasicInfo.HasLastName && !string.IsNullOrEmpty(LastName) ? FirstName + " " + LastName : FirstName;
        public Sprite MugshotSprite => NPCData.Appearance.Mugshot;
        public NPCInventory Inventory => GetComponent<NPCInventory>();
        public bool IsConscious => Health == null || (!Health.IsDead && !Health.IsKnockedOut);

        public virtual void Awake()
        {
            if (!NPCManager.NPCRegistry.Contains(this)) NPCManager.NPCRegistry.Add(this);
            Movement = Ensure<NPCMovement>();
            Health = Ensure<NPCHealth>();
            Actions = Ensure<ScheduleOne.NPCs.Actions.NPCActions>();
            Behaviour = Ensure<ScheduleOne.NPCs.Behaviour.NPCBehaviour>();
            Responses = GetComponent<ScheduleOne.NPCs.Responses.NPCResponses>() ?? gameObject.AddComponent<ScheduleOne.NPCs.Responses.NPCResponses_Civilian>();
            Ensure<NPCScheduleManager>().npc = this;
            Ensure<NPCInventory>();
            if (GetComponentInChildren<ScheduleOne.Dialogue.DialogueController>(true) == null) gameObject.AddComponent<ScheduleOne.Dialogue.DialogueController>();
            Health.npc = this;
            Actions.npc = this;
            Behaviour.Npc = this;
            Responses.npc = this;
            Behaviour.Setup();
            if (Avatar == null) Avatar = GetComponentInChildren<ScheduleOne.AvatarFramework.Avatar>(true);
            if (DialogueHandler == null) DialogueHandler = GetComponentInChildren<ScheduleOne.Dialogue.DialogueHandler>(true);
            if (GetComponentInChildren<ScheduleOne.NPCs.Other.SmokeCigarette>(true) == null) gameObject.AddComponent<ScheduleOne.NPCs.Other.SmokeCigarette>();
        }

        private T Ensure<T>() where T : Component => GetComponent<T>() ?? gameObject.AddComponent<T>();

        public virtual void OnDestroy()
        {
            NPCManager.NPCRegistry.Remove(this);
        }

        // Hides or shows the body (avatar child); the NPC itself keeps running.
        public void SetVisible(bool visible, bool network = false)
        {
            IsVisible = visible;
            if (Avatar != null && Avatar.gameObject != gameObject) Avatar.gameObject.SetActive(visible);
        }

        public override string ToString() => FullName + " (" + ID + ")";
    }

    public partial class NPCData
    {
        public BasicInfoData BasicInfo = new BasicInfoData();
        public AppearanceData Appearance = new AppearanceData();
        public MessagingData Messaging = new MessagingData();

        public partial class BasicInfoData
        {
            public string FirstName = string.Empty;
            public string LastName = string.Empty;
            public bool HasLastName = true;
        }

        public partial class AppearanceData
        {
            public Sprite Mugshot;
        }

        public partial class MessagingData
        {
            public bool IsKnownByDefault;
            public bool ConversationCanBeHidden = true;
        }
    }

    public partial class NPCManager : ScheduleOne.DevUtilities.NetworkSingleton<NPCManager>
    {
        public static List<NPC> NPCRegistry = new List<NPC>();
        public ScheduleOne.Map.NPCPoI NPCPoIPrefab;

        public static NPC GetNPC(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < NPCRegistry.Count; i++)
            {
                NPC npc = NPCRegistry[i];
                if (npc != null && npc.ID == id) return npc;
            }
            return null;
        }
    }

    // Walks the NPC with its NavMeshAgent.
    public partial class NPCMovement : MonoBehaviour
    {
        /// <summary>
        /// This enum declares no values in this stub, unlike the game's enum, which lists the
        /// outcomes of a walk.
        /// </summary>
        public enum WalkResult { }

        public NavMeshAgent Agent;
        public float WalkSpeed = 1.5f;
        public float ArriveDistance = 0.5f;
        public bool IsPaused { get; set; }
        public bool HasDestination { get; set; }
        public Vector3 CurrentDestination { get; set; }

        public bool IsMoving => HasDestination && !IsPaused && Agent != null && Agent.hasPath && !Agent.isStopped;

        public virtual void Awake()
        {
            Agent = GetComponent<NavMeshAgent>() ?? gameObject.AddComponent<NavMeshAgent>();
            Agent.speed = WalkSpeed;
        }

        public void SetDestination(Vector3 pos)
        {
            CurrentDestination = pos;
            HasDestination = true;
            if (Agent != null && Agent.enabled && !IsPaused) Agent.SetDestination(pos);
        }

        public void Update()
        {
            if (!HasDestination || IsPaused || Agent == null || !Agent.enabled) return;
            if (Vector3.Distance(transform.position, CurrentDestination) <= ArriveDistance) HasDestination = false;
        }

        public void Stop()
        {
            HasDestination = false;
            if (Agent != null && Agent.enabled) Agent.ResetPath();
        }

        public void PauseMovement()
        {
            IsPaused = true;
            if (Agent != null && Agent.enabled) Agent.isStopped = true;
        }

        public void ResumeMovement()
        {
            IsPaused = false;
            if (Agent == null || !Agent.enabled) return;
            Agent.isStopped = false;
            if (HasDestination) Agent.SetDestination(CurrentDestination);
        }

        public void Warp(Vector3 position)
        {
            HasDestination = false;
            if (Agent != null && Agent.enabled) Agent.Warp(position);
            else transform.position = position;
        }

        public void SetAgentEnabled(bool enabled)
        {
            if (Agent == null) return;
            Agent.enabled = enabled;
            if (enabled && HasDestination && !IsPaused) Agent.SetDestination(CurrentDestination);
        }
    }

    public partial class NPCHealth : MonoBehaviour
    {
        public NPC npc;
        public float Health = 100f;
        public bool IsDead { get; set; }
        public bool IsKnockedOut { get; set; }

        // Lethal damage kills at zero health; other damage knocks out.
        public void TakeDamage(float damage, bool isLethal = true)
        {
            if (IsDead || damage <= 0f) return;
            Health = Mathf.Max(0f, Health - damage);
            if (Health <= 0f)
            {
                if (isLethal) Die();
                else KnockOut();
                return;
            }
            if (npc != null && npc.Responses != null && !IsKnockedOut) npc.Responses.ExecuteThreatResponse();
        }

        public void KnockOut()
        {
            if (IsKnockedOut || IsDead) return;
            IsKnockedOut = true;
            if (npc != null && npc.Movement != null) npc.Movement.Stop();
        }

        public void Die()
        {
            if (IsDead) return;
            IsDead = true;
            if (npc != null && npc.Movement != null) npc.Movement.Stop();
        }
    }

    // Item slots an NPC carries (cash, products).
    public partial class NPCInventory : MonoBehaviour, ScheduleOne.ItemFramework.IItemSlotOwner
    {
        public int SlotCount = 5;
        public List<ScheduleOne.ItemFramework.ItemSlot> ItemSlots { get; set; } = new List<ScheduleOne.ItemFramework.ItemSlot>();

        public virtual void Awake()
        {
            while (ItemSlots.Count < SlotCount) new ScheduleOne.ItemFramework.ItemSlot(this);
        }
    }

    public partial class NPCScheduleManager : MonoBehaviour
    {
        public NPC npc;
        public bool ScheduleEnabled { get; set; } = true;

        public void EnableSchedule()
        {
            ScheduleEnabled = true;
            EnforceState();
        }

        public void DisableSchedule()
        {
            ScheduleEnabled = false;
            EnforceState();
        }

        public void EnforceState()
        {
            if (!ScheduleEnabled && npc != null && npc.Movement != null) npc.Movement.Stop();
        }
    }
}

namespace ScheduleOne.NPCs.Relation
{
    public partial class NPCRelationData
    {
        public enum EUnlockType { DirectApproach, Recommendation }

        public bool Unlocked { get; set; }
        public List<NPC> Connections = new List<NPC>();

        /// <summary>
        /// The notify flag is ignored and only Unlocked is set, whereas the game's version also
        /// raises its unlock events and notifications.
        /// </summary>
        public void Unlock(EUnlockType type, bool notify = true)
        {
            Unlocked = true;
        }

        public bool IsKnown() => Unlocked;

        public bool IsMutuallyKnown()
        {
            foreach (NPC c in Connections)
                if (c != null && c.RelationData != null && c.RelationData.Unlocked) return true;
            return false;
        }
    }
}

namespace ScheduleOne.NPCs.Actions
{
    public partial class NPCActions : MonoBehaviour
    {
        public NPC npc;

        // The network entry point of a police call made by this NPC.
        public void CallPolice_Networked(Player player) { }
    }
}

namespace ScheduleOne.NPCs.Behaviour
{
    // Runs the NPC's active behaviours while enabled.
    public partial class NPCBehaviour : MonoBehaviour
    {
        public NPC Npc;
        public List<BehaviourBase> Behaviours = new List<BehaviourBase>();
        public CallPoliceBehaviour CallPoliceBehaviour;
        public CustomerAttendDealBehaviour CustomerAttendDealBehaviour;

        public void Setup()
        {
            if (CallPoliceBehaviour == null) CallPoliceBehaviour = Add<CallPoliceBehaviour>();
            if (CustomerAttendDealBehaviour == null) CustomerAttendDealBehaviour = Add<CustomerAttendDealBehaviour>();
        }

        private T Add<T>() where T : BehaviourBase
        {
            T b = GetComponent<T>() ?? gameObject.AddComponent<T>();
            b.Npc = Npc;
            if (!Behaviours.Contains(b)) Behaviours.Add(b);
            return b;
        }

        public void Update()
        {
            for (int i = 0; i < Behaviours.Count; i++)
            {
                BehaviourBase b = Behaviours[i];
                if (b != null && b.Active) b.BehaviourUpdate();
            }
        }
    }

    public partial class BehaviourBase : MonoBehaviour
    {
        public NPC Npc;
        public bool Active { get; set; }

        public virtual void Activate() { Active = true; }
        public virtual void Deactivate() { Active = false; }
        public virtual void BehaviourUpdate() { }
    }

    // Stops, phones the police after CallTime seconds, then ends.
    public partial class CallPoliceBehaviour : BehaviourBase
    {
        public float CallTime = 4f;
        public float Timer { get; set; }

        public override void Activate()
        {
            base.Activate();
            Timer = 0f;
            if (Npc != null && Npc.Movement != null) Npc.Movement.Stop();
        }

        public override void BehaviourUpdate()
        {
            Timer += Time.deltaTime;
            if (Timer >= CallTime) FinalizeCall();
        }

        public void FinalizeCall()
        {
            if (Npc != null && Npc.Actions != null) Npc.Actions.CallPolice_Networked(Player.Local);
            Deactivate();
        }
    }

    // Walks a customer to the deal's delivery location.
    public partial class CustomerAttendDealBehaviour : BehaviourBase
    {
        public ScheduleOne.Economy.DeliveryLocation _location;

        public override void Activate()
        {
            base.Activate();
            if (_location != null && Npc != null && Npc.Movement != null)
            {
                Transform stand = _location.CustomerStandPoint != null ? _location.CustomerStandPoint : _location.transform;
                Npc.Movement.SetDestination(stand.position);
            }
        }
    }
}

namespace ScheduleOne.NPCs.Responses
{
    public partial class NPCResponses : MonoBehaviour
    {
        public NPC npc;

        public virtual void ExecuteThreatResponse() { }
    }

    // A civilian answers a threat by calling the police.
    public partial class NPCResponses_Civilian : NPCResponses
    {
        public override void ExecuteThreatResponse()
        {
            if (npc != null && npc.Behaviour != null && npc.Behaviour.CallPoliceBehaviour != null && !npc.Behaviour.CallPoliceBehaviour.Active)
                npc.Behaviour.CallPoliceBehaviour.Activate();
        }
    }
}

namespace ScheduleOne.NPCs.Schedules
{
    public partial class NPCSignal_WalkToLocation : MonoBehaviour
    {
        public void WalkCallback(NPCMovement.WalkResult result) { }
    }

    public partial class ConversationLocation : MonoBehaviour
    {
    }
}

namespace ScheduleOne.NPCs.CharacterClasses
{
    public partial class UncleNelson : NPC { }

    public partial class Salvador : ScheduleOne.Economy.Supplier { }
}

namespace ScheduleOne.NPCs.Other
{
    public partial class SmokeCigarette : MonoBehaviour
    {
        public NPC _npc;
        public ScheduleOne.Core.Equipping.Framework.EquippableData _cigarette;
        public bool IsSmoking { get; set; }

        /// <summary>
        /// Begin only sets the flag in this stub, whereas the game's version also equips the
        /// cigarette on the NPC's avatar.
        /// </summary>
        public void Begin() { IsSmoking = _npc != null && _cigarette != null; }
        public void End() { IsSmoking = false; }
    }
}
