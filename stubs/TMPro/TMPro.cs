// Stand-in for TextMeshPro: a text widget whose mesh is one fixed-size quad per character, rebuilt at once.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }
    public enum TextWrappingModes { NoWrap }
    public struct TMP_CharacterInfo { public char character; public bool isVisible; public int vertexIndex, materialReferenceIndex; }
    public struct TMP_MeshInfo { public Vector3[] vertices; }
    public class TMP_TextInfo { public int characterCount; public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0]; public TMP_MeshInfo[] meshInfo = { new() { vertices = new Vector3[0] } }; }

    public class TextMeshProUGUI : Graphic
    {
        const float Advance = 10, Height = 12;
        string m_text = "";
        public bool richText = true, enableAutoSizing;
        public float fontSizeMin, fontSizeMax;
        public TextWrappingModes textWrappingMode;
        public TextAlignmentOptions alignment;
        public Material fontSharedMaterial;
        public Color32 faceColor;
        [NonSerialized] public TMP_TextInfo textInfo = new();
        public event Action<TMP_TextInfo> OnPreRenderText;
        public string text { get => m_text; set { m_text = value; SetVerticesDirty(); } }

        /// <summary>
        /// TextMeshPro only marks the mesh for a later rebuild here; this stub rebuilds at once,
        /// with no font, one fixed 10 by 12 quad per character, and fires OnPreRenderText
        /// immediately.
        /// </summary>
        public void SetVerticesDirty()
        {
            var shown = richText ? Regex.Replace(m_text ?? "", "<[^<>]*>", "") : m_text ?? "";
            int n = shown.Length;
            var vertices = new Vector3[4 * n];
            var chars = new TMP_CharacterInfo[n];
            var centre = rectTransform.rect.center;
            for (int i = 0; i < n; i++)
            {
                float x = centre.x + (i - n / 2f) * Advance, y = centre.y - Height / 2;
                vertices[4 * i] = new Vector3(x, y, 0); vertices[4 * i + 1] = new Vector3(x, y + Height, 0);
                vertices[4 * i + 2] = new Vector3(x + Advance, y + Height, 0); vertices[4 * i + 3] = new Vector3(x + Advance, y, 0);
                chars[i] = new TMP_CharacterInfo { character = shown[i], isVisible = !char.IsWhiteSpace(shown[i]), vertexIndex = 4 * i };
            }
            textInfo.characterCount = n; textInfo.characterInfo = chars; textInfo.meshInfo[0].vertices = vertices;
            OnPreRenderText?.Invoke(textInfo);
        }
    }
}
