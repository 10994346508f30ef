// Stand-in for TextMeshPro's text: ForceMeshUpdate lays one quad per visible character into textInfo,
// UpdateVertexData keeps the edited vertices as the drawn mesh.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum TMP_VertexDataUpdateFlags
    {
        None = 0,
        Vertices = 1,
        Uv0 = 2,
        Uv2 = 4,
        Uv4 = 8,
        Colors32 = 16,
        All = 255
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int materialReferenceIndex;
        public int vertexIndex;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36f;
        [NonSerialized] public TMP_TextInfo textInfo = new TMP_TextInfo();

        /// <summary>
        /// Lays out fixed-width quads, 0.6 x fontSize wide and fontSize tall, centred on one line,
        /// with no font, rich text or line breaks, unlike TextMeshPro, which places glyphs from its
        /// font asset.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            float advance = fontSize * 0.6f;
            float left = -text.Length * advance / 2f;
            int visible = 0;
            var info = new TMP_TextInfo { characterCount = text.Length, characterInfo = new TMP_CharacterInfo[text.Length] };
            foreach (char c in text) if (!char.IsWhiteSpace(c)) visible++;
            info.meshInfo[0] = new TMP_MeshInfo { vertices = new Vector3[visible * 4], colors32 = new Color32[visible * 4] };
            int vertex = 0;
            for (int i = 0; i < text.Length; i++)
            {
                bool shown = !char.IsWhiteSpace(text[i]);
                info.characterInfo[i] = new TMP_CharacterInfo { isVisible = shown, vertexIndex = vertex };
                if (!shown) continue;
                float x = left + i * advance;
                Vector3[] corners = { new Vector3(x, 0f, 0f), new Vector3(x, fontSize, 0f), new Vector3(x + advance, fontSize, 0f), new Vector3(x + advance, 0f, 0f) };
                for (int j = 0; j < 4; j++)
                {
                    info.meshInfo[0].vertices[vertex + j] = corners[j];
                    info.meshInfo[0].colors32[vertex + j] = color;
                }
                vertex += 4;
            }
            textInfo = info;
            UpdateVertexData(TMP_VertexDataUpdateFlags.All);
        }

        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
            vertices.Clear();
            TMP_MeshInfo mesh = textInfo.meshInfo[0];
            for (int i = 0; i < mesh.vertices.Length; i++) vertices.Add(new UIVertex { position = mesh.vertices[i], color = mesh.colors32[i] });
        }

        internal override void Rebuild() => ForceMeshUpdate();
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_SubMeshUI : MaskableGraphic
    {
    }
}
