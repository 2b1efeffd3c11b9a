// Stand-in for the game's ScheduleOne.DevUtilities singletons, ScheduleOne.GameTime, ScheduleOne.Core.*, ScheduleOne.Calling and ScheduleOne.Misc (Assembly-CSharp).
using UnityEngine;

namespace ScheduleOne.DevUtilities
{
    // Instance is set in Awake; subclasses that need their own Awake override it and call base.Awake().
    public partial class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; set; }
        public static bool InstanceExists => Instance != null;

        public virtual void Awake()
        {
            Instance = (T)this;
        }

        public virtual void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }

    // The networked and the per-player (phone, inventory, ...) singletons hold their Instance the same way.
    public partial class NetworkSingleton<T> : Singleton<T> where T : NetworkSingleton<T> { }

    public partial class PlayerSingleton<T> : Singleton<T> where T : PlayerSingleton<T> { }
}

namespace ScheduleOne.GameTime
{
    // The clock: CurrentTime is HHMM (0..2359); a day passes at midnight.
    public partial class TimeManager : ScheduleOne.DevUtilities.NetworkSingleton<TimeManager>
    {
        public int CurrentTime = 700;
        public int ElapsedDays;
        // Real seconds per in-game minute.
        private const float SecondsPerMinute = 1f;
        private float _minuteTimer;

        public void Update()
        {
            _minuteTimer += Time.deltaTime;
            while (_minuteTimer >= SecondsPerMinute)
            {
                _minuteTimer -= SecondsPerMinute;
                AdvanceMinute();
            }
        }

        public void AdvanceMinute()
        {
            int h = CurrentTime / 100, m = CurrentTime % 100 + 1;
            if (m >= 60) { m = 0; h++; }
            if (h >= 24) { h = 0; ElapsedDays++; }
            CurrentTime = h * 100 + m;
        }

        public void SetTime(int hhmm)
        {
            CurrentTime = Mathf.Clamp(hhmm / 100, 0, 23) * 100 + Mathf.Clamp(hhmm % 100, 0, 59);
            _minuteTimer = 0f;
        }

        // Jumps to the next day at the same clock time.
        public void AdvanceDay()
        {
            ElapsedDays++;
        }

        // True when hhmm lies in [start, end), wrapping past midnight.
        public static bool IsGivenTimeWithinRange(int hhmm, int start, int end)
        {
            if (start <= end) return hhmm >= start && hhmm < end;
            return hhmm >= start || hhmm < end;
        }
    }
}

namespace ScheduleOne.Core.Items.Framework
{
    public partial class BaseItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public string Description;
        public Sprite Icon;
        public int StackLimit = 10;
    }
}

namespace ScheduleOne.Core.Equipping.Framework
{
    // The asset an NPC or player equips (cigarette, phone, ...).
    public partial class EquippableData : ScriptableObject
    {
        public string AssetPath;
    }
}

namespace ScheduleOne.Misc
{
    // Only here so the namespace src imports exists.
    public partial class ToggleableLight : MonoBehaviour { }
}

namespace ScheduleOne.Calling
{
    // Queues one incoming phone call; the player answers it, its stages play, then it completes.
    public partial class CallManager : ScheduleOne.DevUtilities.PlayerSingleton<CallManager>
    {
        public ScheduleOne.ScriptableObjects.PhoneCallData QueuedCallData { get; set; }

        public void QueueCall(ScheduleOne.ScriptableObjects.PhoneCallData data)
        {
            QueuedCallData = data;
            onCallQueued?.Invoke(data);
        }

        public void ClearQueuedCall()
        {
            QueuedCallData = null;
        }

        public void AnswerCall()
        {
            var call = QueuedCallData;
            if (call == null) return;
            QueuedCallData = null;
            PlayStages(call);
            onCallEnded?.Invoke(call);
            call.onCallCompleted?.Invoke();
        }
    }
}
