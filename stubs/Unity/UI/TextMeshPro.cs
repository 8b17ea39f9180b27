// Stand-in for TextMesh Pro (TMPro.TMP_Text, TextMeshProUGUI, TextMeshPro): written from the game's calls; draws nothing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public float preferredWidth => TextSize.Width(m_text, fontSize, true);
        public float preferredHeight => TextSize.Height(m_text, fontSize, 1, rectTransform.rect.width, true);
        internal override float Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
