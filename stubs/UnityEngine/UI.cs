// Stand-in for UnityEngine.UI (UnityEngine.UI), RectTransform, CanvasGroup (UnityEngine.UIModule).
using UnityEngine.Events;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// Here simply localPosition's x and y; Unity measures it from the anchors' reference point
        /// instead.
        /// </summary>
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
    }
    public partial class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial class Text : Graphic
    {
        public virtual string text { get; set; } = "";
    }

    public partial class InputField : MonoBehaviour
    {
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class OnChangeEvent : UnityEvent<string> { }
        string t = "";
        public int characterLimit { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public string text { get => t; set { var n = Clip(value); if (n == t) return; t = n; onValueChanged.Invoke(t); } }
        public void SetTextWithoutNotify(string input) => t = Clip(input);
        string Clip(string s) { s = s ?? ""; return characterLimit > 0 && s.Length > characterLimit ? s.Substring(0, characterLimit) : s; }
    }

    public partial class HorizontalLayoutGroup : MonoBehaviour { }
    public partial class VerticalLayoutGroup : MonoBehaviour { }
    public partial class GridLayoutGroup : MonoBehaviour { }

    public static partial class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing here; Unity recalculates the layout under the root at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
