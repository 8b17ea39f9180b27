// Stand-in for TextMesh Pro (TMPro.TMP_Text, TextMeshProUGUI): written from the game's calls; draws nothing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        [SerializeField] string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        internal override float PreferredHeight => TextSize.Height(m_text, fontSize, 1, rectTransform.rect.width, true);
    }

    public class TextMeshProUGUI : TMP_Text { }
}
