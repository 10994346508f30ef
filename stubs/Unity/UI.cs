// Stand-in for Unity's UI: canvases, graphics whose mesh is their rect's quad rebuilt through their mesh
// modifiers when marked dirty, raw images, mesh effects and the vertex helper. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;

        // the outermost canvas above it
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas canvas = t.GetComponent<Canvas>();
                    if (canvas != null) root = canvas;
                }
                return root;
            }
        }
    }

    public class CanvasGroup : Component
    {
    }

    public static class RectTransformUtility
    {
        // an overlay canvas (no camera) is laid out in screen pixels
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) => camera == null ? (Vector2)worldPoint : (Vector2)camera.WorldToScreenPoint(worldPoint);
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }
    }
}

namespace UnityEngine.UI
{
    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    public class VertexHelper
    {
        private readonly List<UIVertex> vertices = new List<UIVertex>();

        public int currentVertCount => vertices.Count;
        public void AddVert(UIVertex vertex) => vertices.Add(vertex);
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => vertices[i] = vertex;
        internal List<UIVertex> Vertices => vertices;
    }

    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        [SerializeField] private Material m_Material;
        // the mesh as last built, in local space
        [System.NonSerialized] public List<UIVertex> vertices = new List<UIVertex>();
        [System.NonSerialized] private bool dirty = true;

        public virtual Material material
        {
            // With no material set this gives null, where Unity falls back to its default UI
            // material.
            get => m_Material;
            set => m_Material = value;
        }

        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => transform as RectTransform;

        public void SetVerticesDirty() => dirty = true;

        /// <summary>
        /// Enabling only marks the mesh dirty; Unity's Graphic also registers itself with its
        /// canvas.
        /// </summary>
        protected override void OnEnable() => SetVerticesDirty();

        protected override void OnDisable() => SetVerticesDirty();

        internal virtual void Rebuild()
        {
            var helper = new VertexHelper();
            // Without a RectTransform a fixed 100 by 100 square about the origin is used; Unity's
            // graphics always require a RectTransform.
            Rect rect = rectTransform != null ? rectTransform.rect : new Rect(-50f, -50f, 100f, 100f);
            foreach (Vector2 corner in new[] { new Vector2(rect.xMin, rect.yMin), new Vector2(rect.xMin, rect.yMax), new Vector2(rect.xMax, rect.yMax), new Vector2(rect.xMax, rect.yMin) })
            {
                // Only position and colour are set, with no texture coordinates and no triangles,
                // unlike Unity's quad.
                helper.AddVert(new UIVertex { position = corner, color = color });
            }
            foreach (IMeshModifier modifier in GetComponents<IMeshModifier>())
            {
                if (modifier is Behaviour behaviour && behaviour.isActiveAndEnabled) modifier.ModifyMesh(helper);
            }
            vertices = helper.Vertices;
        }

        // what the canvas does before it draws
        internal static void RebuildDirty()
        {
            foreach (Graphic graphic in GameObject.live.Where(g => g.Running).SelectMany(g => g.GetComponents<Graphic>()).Where(g => g.dirty && g.isActiveAndEnabled).ToList())
            {
                graphic.dirty = false;
                graphic.Rebuild();
            }
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        public Graphic graphic => GetComponent<Graphic>();

        protected override void OnEnable() => graphic?.SetVerticesDirty();

        protected override void OnDisable() => graphic?.SetVerticesDirty();

        public abstract void ModifyMesh(VertexHelper vh);
    }
}
