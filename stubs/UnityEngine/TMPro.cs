// Stand-in for TMPro (Unity.TextMeshPro).
using UnityEngine.UI;

namespace TMPro
{
    public partial class TextMeshProUGUI : Graphic
    {
        string t = "";
        public string text { get => t; set => t = value ?? ""; }
    }
}
