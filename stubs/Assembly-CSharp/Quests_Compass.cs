// Stand-in for the game's ScheduleOne.Quests quest rows (Assembly-CSharp): an active row with a place has a compass marker.
using ScheduleOne.DevUtilities;
using ScheduleOne.UI.Compass;

namespace ScheduleOne.Quests
{
    public partial class QuestEntry
    {
        public void Update()
        {
            var compass = Singleton<CompassManager>.Instance;
            if (compass == null) return;
            bool show = State == EQuestState.Active && PoILocation != null;
            if (show && (compassElement == null || compassElement.TargetTransform != PoILocation))
            {
                if (compassElement != null) compass.RemoveElement(compassElement);
                compassElement = compass.AddElement(PoILocation, null, true);
            }
            if (compassElement != null) compassElement.Visible = show;
        }
    }
}
