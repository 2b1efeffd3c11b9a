// Stand-in for the game's world namespaces: ScheduleOne.Map, .Doors, .Dialogue, .Interaction, .Vision, .Police, .Law, .Combat, .AvatarFramework.* (Assembly-CSharp).
using System;
using System.Collections.Generic;
using ScheduleOne.NPCs;
using ScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.Events;

namespace ScheduleOne.Map
{
    public enum EMapRegion { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }

    // Regions are known by their centre; a position belongs to the nearest one.
    public partial class Map : ScheduleOne.DevUtilities.Singleton<Map>
    {
        public Dictionary<EMapRegion, Vector3> RegionCenters = new Dictionary<EMapRegion, Vector3>();

        public EMapRegion GetRegionFromPosition(Vector3 position)
        {
            EMapRegion best = EMapRegion.Northtown;
            float bestDist = float.MaxValue;
            foreach (var kv in RegionCenters)
            {
                float d = (kv.Value - position).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = kv.Key; }
            }
            return best;
        }
    }

    public partial class POI : MonoBehaviour
    {
        public string MainText { get; set; }

        public void SetMainText(string text)
        {
            MainText = text;
        }
    }

    public partial class NPCPoI : POI
    {
        public NPC NPC { get; set; }
        public bool UISetup { get; set; }
        public RectTransform IconContainer;

        public void SetNPC(NPC npc)
        {
            NPC = npc;
        }
    }
}

namespace ScheduleOne.Doors
{
    public enum EDoorSide { Interior, Exterior }

    // A door an NPC near it opens; it closes CloseDelay seconds later.
    public partial class DoorController : MonoBehaviour
    {
        public bool IsOpen { get; set; }
        public float CloseDelay = 2f;
        private float _closeTimer;

        public void NPCVicinityEnter(EDoorSide side)
        {
            IsOpen = true;
            _closeTimer = CloseDelay;
        }

        public void Update()
        {
            if (!IsOpen) return;
            _closeTimer -= Time.deltaTime;
            if (_closeTimer <= 0f) IsOpen = false;
        }
    }

    public partial class StaticDoor : MonoBehaviour
    {
        public Transform AccessPoint;
    }
}

namespace ScheduleOne.Interaction
{
    public partial class InteractableObject : MonoBehaviour
    {
        public enum EInteractableState { Default, Disabled }
        public enum EInteractionType { Default, Key_Press }

        public string Message = "Interact";
        public EInteractableState State { get; set; }
        public EInteractionType InteractionType { get; set; } = EInteractionType.Key_Press;
        public UnityEvent onHovered = new UnityEvent();
        public UnityEvent onInteractStart = new UnityEvent();

        public void SetMessage(string message) { Message = message; }
        public void SetInteractableState(EInteractableState state) { State = state; }
        public void SetInteractionType(EInteractionType type) { InteractionType = type; }

        public void Hovered()
        {
            if (State != EInteractableState.Disabled) onHovered.Invoke();
        }

        // The player presses the interact key on this object.
        public void StartInteract()
        {
            if (State == EInteractableState.Default) onInteractStart.Invoke();
        }
    }
}

namespace ScheduleOne.Dialogue
{
    public partial class DialogueHandler : MonoBehaviour
    {
        /// <summary>
        /// This has an empty body in the stub, whereas the game's handler ends the dialogue in
        /// progress.
        /// </summary>
        public void EndDialogue() { }
    }

    // Talking to an NPC starts through its interactable.
    public partial class DialogueController : MonoBehaviour
    {
        public ScheduleOne.Interaction.InteractableObject IntObj;

        public virtual void Awake()
        {
            if (IntObj == null) IntObj = GetComponent<ScheduleOne.Interaction.InteractableObject>() ?? gameObject.AddComponent<ScheduleOne.Interaction.InteractableObject>();
        }
    }
}

namespace ScheduleOne.Vision
{
    public partial class VisionCone : MonoBehaviour { }
}

namespace ScheduleOne.Combat
{
    public partial class PunchController : MonoBehaviour
    {
        public bool IsPunching { get; set; }
    }
}

namespace ScheduleOne.Police
{
    // Searches a nearby player's body, at most once per SearchCooldown seconds.
    public partial class PoliceOfficer : NPC
    {
        public float InvestigationRange = 5f;
        public float InvestigationInterval = 1f;
        public float SearchCooldown = 60f;
        public Player BodySearchTarget { get; set; }
        public bool IsBodySearching { get; set; }
        public int BodySearchCount { get; set; }
        public float LastBodySearchTime { get; set; } = float.NegativeInfinity;
        public static Action<PoliceOfficer, Player> onBodySearchConducted;
        private float _investigationTimer;

        public void Update()
        {
            _investigationTimer += Time.deltaTime;
            if (_investigationTimer < InvestigationInterval) return;
            _investigationTimer = 0f;
            CheckNewInvestigation();
        }

        public void CheckNewInvestigation()
        {
            Player player = Player.Local;
            if (IsBodySearching || player == null || !IsConscious) return;
            if (Time.time - LastBodySearchTime < SearchCooldown) return;
            if (Vector3.Distance(transform.position, player.transform.position) > InvestigationRange) return;
            BeginBodySearch(player);
        }

        public void BeginBodySearch(Player target)
        {
            BodySearchTarget = target;
            IsBodySearching = true;
            if (Movement != null) Movement.Stop();
            ConductBodySearch();
        }

        public void ConductBodySearch()
        {
            Player target = BodySearchTarget;
            BodySearchCount++;
            LastBodySearchTime = Time.time;
            IsBodySearching = false;
            BodySearchTarget = null;
            onBodySearchConducted?.Invoke(this, target);
        }
    }
}

namespace ScheduleOne.Law
{
    // The night curfew: when enabled it is in force from 21:00 to 05:00.
    public partial class CurfewManager : ScheduleOne.DevUtilities.NetworkSingleton<CurfewManager>
    {
        public bool IsEnabled { get; set; }
        public int CurfewStartTime = 2100;
        public int CurfewEndTime = 500;

        public bool IsCurrentlyActive
        {
            get
            {
                var tm = ScheduleOne.GameTime.TimeManager.Instance;
                return IsEnabled && tm != null && ScheduleOne.GameTime.TimeManager.IsGivenTimeWithinRange(tm.CurrentTime, CurfewStartTime, CurfewEndTime);
            }
        }

        public bool PlayerViolatingCurfew { get; set; }
        private int _lastCheckedTime = -1;
        private bool _inCurfewHours;

        public void Enable() { IsEnabled = true; }
        public void Disable() { IsEnabled = false; PlayerViolatingCurfew = false; }

        // Once per game minute: the curfew is enabled at its hour and lifted at its end, and the local player is checked against it.
        public void Update()
        {
            var tm = ScheduleOne.GameTime.TimeManager.Instance;
            if (tm == null || tm.CurrentTime == _lastCheckedTime) return;
            _lastCheckedTime = tm.CurrentTime;
            bool hours = ScheduleOne.GameTime.TimeManager.IsGivenTimeWithinRange(tm.CurrentTime, CurfewStartTime, CurfewEndTime);
            if (hours != _inCurfewHours)
            {
                _inCurfewHours = hours;
                if (hours) Enable(); else Disable();
            }
            CheckCurfewViolation();
        }

        public void CheckCurfewViolation()
        {
            PlayerViolatingCurfew = IsPlayerViolatingCurfew(Player.Local);
        }

        public bool IsPlayerViolatingCurfew(Player player) => player != null && IsCurrentlyActive;
    }

    public partial class CheckpointManager : ScheduleOne.DevUtilities.NetworkSingleton<CheckpointManager>
    {
        public enum ECheckpointLocation { Checkpoint1, Checkpoint2, Checkpoint3, Checkpoint4 }

        public List<CheckpointInstance> Checkpoints = new List<CheckpointInstance>();

        public CheckpointInstance GetCheckpoint(ECheckpointLocation location)
        {
            foreach (var c in Checkpoints) if (c != null && c.Location == location) return c;
            return null;
        }

        /// <summary>
        /// requestedOfficers is ignored here and only the enabled flag changes, while the game's
        /// manager also assigns that many officers to the checkpoint.
        /// </summary>
        public void SetCheckpointEnabled(ECheckpointLocation checkpoint, bool enabled, int requestedOfficers)
        {
            CheckpointInstance instance = GetCheckpoint(checkpoint);
            if (instance == null) return;
            if (enabled) instance.EnableCheckpoint();
            else instance.DisableCheckpoint();
        }
    }

    // While enabled, each frame it checks whether the player stands inside it.
    public partial class CheckpointInstance : MonoBehaviour
    {
        public CheckpointManager.ECheckpointLocation Location;
        public bool Enabled { get; set; }
        public float Radius = 5f;
        public bool PlayerInCheckpoint { get; set; }

        public void Update()
        {
            if (Enabled) Evaluate();
        }

        public void Evaluate()
        {
            Player player = Player.Local;
            PlayerInCheckpoint = Enabled && player != null && Vector3.Distance(player.transform.position, transform.position) <= Radius;
        }

        public void EnableCheckpoint() { Enabled = true; }

        public void DisableCheckpoint()
        {
            Enabled = false;
            PlayerInCheckpoint = false;
        }
    }
}

namespace ScheduleOne.AvatarFramework
{
    public partial class AvatarSettings : ScriptableObject
    {
        public partial class LayerSetting
        {
            public string layerPath;
            public Color layerTint = Color.white;
        }

        public partial class AccessorySetting
        {
            public string path;
            public Color color = Color.white;
        }

        public float Gender;
        public float Weight;
        public float Height = 1f;
        public Color SkinColor = Color.white;
        public Color HairColor = Color.white;
        public string HairPath;
        public List<LayerSetting> FaceLayerSettings = new List<LayerSetting>();
        public List<LayerSetting> BodyLayerSettings = new List<LayerSetting>();
        public List<AccessorySetting> AccessorySettings = new List<AccessorySetting>();
    }

    public partial class Avatar : MonoBehaviour
    {
        public AvatarSettings CurrentSettings { get; set; }

        public void LoadAvatarSettings(AvatarSettings settings)
        {
            CurrentSettings = settings;
        }
    }
}

namespace ScheduleOne.AvatarFramework.Animation
{
    public partial class AvatarAnimation : MonoBehaviour
    {
        public bool IsCrouched { get; set; }

        public void SetCrouched(bool crouched) { IsCrouched = crouched; }
    }
}

namespace ScheduleOne.AvatarFramework.Equipping
{
    public partial class AvatarEquippable : MonoBehaviour { }
}
