// Stand-in for UnityEngine's rendering types as plain data: lights, renderers and their bounds, materials with
// named properties, property blocks, textures, the camera's projection and the screen. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}

namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
    }
}

namespace UnityEngine
{
    public enum LightType
    {
        Spot,
        Directional,
        Point,
        Area
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float colorTemperature = 6570f;
        public bool useColorTemperature;
        public float intensity = 1f;
        public float range = 10f;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Shader.Find here never gives null: any name yields a new Shader of that name. Unity
        /// returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { objectName = name };
    }

    public class Material : Object
    {
        [SerializeField] private Dictionary<string, object> properties = new Dictionary<string, object>();
        public int renderQueue = 2000;

        private Material()
        {
        }

        public Material(Shader shader)
        {
            objectName = shader.name;
        }

        public Material(Material source)
        {
            objectName = source.name;
            renderQueue = source.renderQueue;
            properties = new Dictionary<string, object>(source.properties);
        }

        /// <summary>
        /// HasProperty is true only for names set on this material. Unity answers from the shader's
        /// properties, so the stub gives false for properties the shader defines but nothing has
        /// set yet. Unity getters would return the shader's defaults for those; here they return
        /// default values.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Color GetColor(string name) => properties.TryGetValue(name, out object value) && value is Color color ? color : default;
        public float GetFloat(string name) => properties.TryGetValue(name, out object value) && value is float number ? number : 0f;
        public Vector4 GetVector(string name) => properties.TryGetValue(name, out object value) && value is Vector4 vector ? vector : default;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetVector(string name, Vector4 value) => properties[name] = value;
        /// <summary>
        /// DisableKeyword here removes the property stored under that name. In Unity, keywords are
        /// kept apart from properties and are not touched by this call.
        /// </summary>
        public void DisableKeyword(string keyword) => properties.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out object value) ? (Color)value : default;
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Bounds localBounds;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        [NonSerialized] private readonly Dictionary<int, Dictionary<string, object>> blocks = new Dictionary<int, Dictionary<string, object>>();

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        // its local bounds through the transform, as a world box
        public Bounds bounds
        {
            get
            {
                Bounds world = new Bounds(transform.TransformPoint(localBounds.min), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 min = localBounds.min, max = localBounds.max;
                    world.Encapsulate(transform.TransformPoint(new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z)));
                }
                return world;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.values.Clear();
            if (blocks.TryGetValue(materialIndex, out Dictionary<string, object> kept))
            {
                foreach (KeyValuePair<string, object> pair in kept) properties.values[pair.Key] = pair.Value;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            blocks[materialIndex] = new Dictionary<string, object>(properties.values);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public int numCornerVertices;
        [SerializeField] private Vector3[] positions = new Vector3[0];

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, unlike Unity, where these report the real window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    // a 60-degree perspective over the screen's pixels
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            float aspect = (float)pixelWidth / pixelHeight;
            return new Vector3(0.5f + local.x / (2f * local.z * tan * aspect), 0.5f + local.y / (2f * local.z * tan), local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, viewport.z);
        }
    }
}
