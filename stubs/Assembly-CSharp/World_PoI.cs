// Stand-in for the game's ScheduleOne.Map NPC map marker (Assembly-CSharp): its icon UI, built when it starts.
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleOne.Map
{
    public partial class NPCPoI
    {
        public void Start()
        {
            if (IconContainer == null)
            {
                IconContainer = (RectTransform)new GameObject("IconContainer", typeof(RectTransform)).transform;
                IconContainer.SetParent(transform, false);
                var outline = new GameObject("Outline", typeof(RectTransform));
                outline.transform.SetParent(IconContainer, false);
                var icon = new GameObject("Icon", typeof(RectTransform));
                icon.transform.SetParent(outline.transform, false);
                icon.AddComponent<Image>().sprite = NPC != null ? NPC.MugshotSprite : null;
            }
            UISetup = true;
        }
    }
}
