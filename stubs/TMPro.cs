// Stand-in for TextMeshPro (TMPro): a text component whose preferred width is 10 units a character.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public RectTransform rectTransform = new RectTransform();
        public void ForceMeshUpdate() { }
        public Vector2 GetPreferredValues(string text, float width, float height) => new Vector2((text ?? "").Length * 10f, 0f);
    }
    public class TextMeshProUGUI : TMP_Text { }
}
