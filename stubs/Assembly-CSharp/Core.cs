// Stand-in for the game's ScheduleOne.DevUtilities singletons, ScheduleOne.GameTime, ScheduleOne.Core.*, ScheduleOne.Calling and ScheduleOne.Misc (Assembly-CSharp).
using System;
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

    public partial class NetworkSingleton<T> : FishNet.Object.NetworkBehaviour where T : NetworkSingleton<T>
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

    // One per local player (phone, inventory, ...).
    public partial class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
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
}

namespace ScheduleOne.GameTime
{
    // The clock: CurrentTime is HHMM (0..2359); a day passes at midnight.
    public partial class TimeManager : ScheduleOne.DevUtilities.NetworkSingleton<TimeManager>
    {
        public int CurrentTime = 700;
        public int ElapsedDays;
        // Real seconds per in-game minute.
        public float SecondsPerMinute = 1f;
        public float TimeScale = 1f;
        public bool TimeProgressionEnabled = true;

        public Action onMinutePass;
        public Action onHourPass;
        public Action onDayPass;
        public Action onTimeSet;

        private float _minuteTimer;

        public int CurrentHour => CurrentTime / 100;
        public int CurrentMinute => CurrentTime % 100;
        public bool IsNight => CurrentTime >= 1800 || CurrentTime < 600;

        public void Update()
        {
            if (!TimeProgressionEnabled || SecondsPerMinute <= 0f) return;
            _minuteTimer += Time.deltaTime * TimeScale;
            while (_minuteTimer >= SecondsPerMinute)
            {
                _minuteTimer -= SecondsPerMinute;
                AdvanceMinute();
            }
        }

        public void AdvanceMinute()
        {
            int h = CurrentHour, m = CurrentMinute + 1;
            bool hourPassed = false, dayPassed = false;
            if (m >= 60) { m = 0; h++; hourPassed = true; }
            if (h >= 24) { h = 0; dayPassed = true; }
            CurrentTime = h * 100 + m;
            if (dayPassed) ElapsedDays++;
            onMinutePass?.Invoke();
            if (hourPassed) onHourPass?.Invoke();
            if (dayPassed) onDayPass?.Invoke();
        }

        public void SetTime(int hhmm)
        {
            CurrentTime = Mathf.Clamp(hhmm / 100, 0, 23) * 100 + Mathf.Clamp(hhmm % 100, 0, 59);
            _minuteTimer = 0f;
            onTimeSet?.Invoke();
        }

        // Jumps to the next day at the same clock time.
        public void AdvanceDay()
        {
            ElapsedDays++;
            onDayPass?.Invoke();
        }

        public static int GetMinSumFrom24HourTime(int hhmm) => (hhmm / 100) * 60 + hhmm % 100;
        public static int Get24HourTimeFromMinSum(int minSum)
        {
            minSum = ((minSum % 1440) + 1440) % 1440;
            return (minSum / 60) * 100 + minSum % 60;
        }

        // True when hhmm lies in [start, end), wrapping past midnight.
        public static bool IsGivenTimeWithinRange(int hhmm, int start, int end)
        {
            if (start <= end) return hhmm >= start && hhmm < end;
            return hhmm >= start || hhmm < end;
        }

        public bool IsCurrentTimeWithinRange(int start, int end) => IsGivenTimeWithinRange(CurrentTime, start, end);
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
    public partial class ToggleableLight : MonoBehaviour
    {
        public bool isOn;
    }
}

namespace ScheduleOne.Calling
{
    // Queues one incoming phone call; the player answers it, its stages play, then it completes.
    public partial class CallManager : ScheduleOne.DevUtilities.PlayerSingleton<CallManager>
    {
        public ScheduleOne.ScriptableObjects.PhoneCallData QueuedCallData { get; set; }
        public ScheduleOne.ScriptableObjects.PhoneCallData ActiveCallData { get; set; }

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
            if (QueuedCallData == null) return;
            ActiveCallData = QueuedCallData;
            QueuedCallData = null;
            PlayStages(ActiveCallData);
            EndCall();
        }

        public void EndCall()
        {
            var call = ActiveCallData;
            ActiveCallData = null;
            if (call != null) onCallEnded?.Invoke(call);
            if (call != null && call.onCallCompleted != null) call.onCallCompleted.Invoke();
        }
    }
}
