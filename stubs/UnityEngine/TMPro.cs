// Stand-in for the TextMesh Pro text component (TMPro): the text and its look, nothing rendered.
namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        public UnityEngine.RectTransform rectTransform => (UnityEngine.RectTransform)transform;
        public TextAlignmentOptions alignment { get; set; }
        public float fontSize { get; set; } = 16f;
        public FontStyles fontStyle { get; set; }
    }
}
