// Stand-in for the game's ScheduleOne.Calling call manager (Assembly-CSharp): what the phone shows of a call.
using System;
using ScheduleOne.ScriptableObjects;

namespace ScheduleOne.Calling
{
    public partial class CallManager
    {
        public static Action<PhoneCallData> onCallQueued;
        public static Action<PhoneCallData, PhoneCallData.Stage> onCallStage;
        public static Action<PhoneCallData> onCallEnded;

        private static void Fire(ScheduleOne.Quests.SystemTrigger[] triggers)
        {
            if (triggers == null) return;
            foreach (var t in triggers) t?.Trigger?.Invoke();
        }

        // The player listens to the call through: each stage's start triggers, its line, its done triggers.
        public void PlayStages(PhoneCallData call)
        {
            foreach (var stage in call.Stages)
            {
                Fire(stage.OnStartTriggers);
                onCallStage?.Invoke(call, stage);
                Fire(stage.OnDoneTriggers);
            }
        }
    }
}
