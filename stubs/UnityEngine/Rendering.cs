// Stand-in for Unity's graphics objects: textures, sprites, materials, shaders, meshes, renderers,
// lights, colliders, cameras and command buffers. Nothing is drawn: a renderer's bounds come from its
// mesh, a command buffer records what it is asked to draw.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        /// <summary>
        /// This stub takes an array of any length, where Unity rejects one whose length is not
        /// width times height.
        /// </summary>
        public void SetPixels(Color[] colors) => m_pixels = (Color[])colors.Clone();

        /// <summary>Nothing is uploaded anywhere; the pixels stay as they were set.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // This only flips isReadable. SetPixels keeps working afterwards, unlike Unity, which
            // then refuses CPU access to the texture.
            isReadable = !makeNoLongerReadable;
        }

        public bool isReadable { get; private set; } = true;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            Create(texture, rect, pivot, pixelsPerUnit, Vector4.zero);

        /// <summary>
        /// The pivot and pixelsPerUnit arguments are dropped, so this stub sprite has no pivot or
        /// scale, unlike a Unity sprite, which keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, Vector4 border) =>
            new() { texture = texture, rect = rect, border = border };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_propertyIds = new();
        private static readonly Dictionary<string, Shader> s_shaders = new();

        internal readonly HashSet<string> m_properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            m_properties = new HashSet<string>(properties);
        }

        /// <summary>The shaders this stand-in knows, with the properties they declare.</summary>
        public static Shader Find(string name)
        {
            if (s_shaders.TryGetValue(name, out Shader shader) && shader) return shader;
            // Any other name gives null here, where Unity finds any shader included in the project
            // or build.
            shader = name switch
            {
                "UI/Default" => new Shader(name, "_MainTex", "_Color", "_StencilComp", "_Stencil", "_ColorMask", "unity_GUIZTestMode"),
                "Standard" => new Shader(name, "_MainTex", "_Color"),
                _ => null
            };
            if (shader) s_shaders[name] = shader;
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!s_propertyIds.TryGetValue(name, out int id)) s_propertyIds[name] = id = s_propertyIds.Count + 1;
            return id;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, object> m_values = new();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader ? shader.name : string.Empty;
        }

        public Shader shader { get; }

        public bool HasProperty(string propertyName) => shader && shader.m_properties.Contains(propertyName);

        public Color color
        {
            get => GetColor(Shader.PropertyToID("_Color"));
            set => SetColor(Shader.PropertyToID("_Color"), value);
        }

        public Texture mainTexture
        {
            get => m_values.TryGetValue(Shader.PropertyToID("_MainTex"), out object texture) ? (Texture)texture : null;
            set => m_values[Shader.PropertyToID("_MainTex")] = value;
        }

        public Color GetColor(int nameID) => m_values.TryGetValue(nameID, out object value) ? (Color)value : Color.white;

        public void SetColor(int nameID, Color value) => m_values[nameID] = value;

        public void SetFloat(string propertyName, float value) => m_values[Shader.PropertyToID(propertyName)] = value;
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public int subMeshCount { get; set; } = 1;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>
        /// This stub treats the renderer as visible whenever it is enabled and active. Unity's
        /// isVisible is true only while some camera actually renders it.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial { get; set; }

        protected virtual Mesh RenderedMesh => TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;

        /// <summary>The world-space box around the mesh's bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = RenderedMesh;
                Bounds local = mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return WorldBounds(transform, local);
            }
        }

        internal static Bounds WorldBounds(Transform transform, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var world = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
            {
                world.Encapsulate(transform.TransformPoint(new Vector3(
                    (corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z)));
            }
            return world;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        protected override Mesh RenderedMesh => sharedMesh;
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }

        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => Renderer.WorldBounds(transform, new Bounds(center, size));
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreRender;

        [NonSerialized] private readonly Dictionary<Rendering.CameraEvent, List<Rendering.CommandBuffer>> m_buffers = new();

        public void AddCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer)
        {
            if (!m_buffers.TryGetValue(evt, out List<Rendering.CommandBuffer> list)) m_buffers[evt] = list = new List<Rendering.CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(Rendering.CameraEvent evt, Rendering.CommandBuffer buffer)
        {
            if (m_buffers.TryGetValue(evt, out List<Rendering.CommandBuffer> list)) list.Remove(buffer);
        }

        public Rendering.CommandBuffer[] GetCommandBuffers(Rendering.CameraEvent evt) =>
            m_buffers.TryGetValue(evt, out List<Rendering.CommandBuffer> list) ? list.ToArray() : Array.Empty<Rendering.CommandBuffer>();
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        BeforeDepthTexture,
        AfterDepthTexture,
        BeforeDepthNormalsTexture,
        AfterDepthNormalsTexture,
        BeforeGBuffer,
        AfterGBuffer,
        BeforeLighting,
        AfterLighting,
        BeforeFinalPass,
        AfterFinalPass,
        BeforeForwardOpaque,
        AfterForwardOpaque,
        BeforeImageEffectsOpaque,
        AfterImageEffectsOpaque,
        BeforeSkybox,
        AfterSkybox,
        BeforeForwardAlpha,
        AfterForwardAlpha
    }

    public enum CompareFunction
    {
        Disabled,
        Never,
        Less,
        Equal,
        LessEqual,
        Greater,
        NotEqual,
        GreaterEqual,
        Always
    }

    /// <summary>Records each draw it is given; the host lists them as what the camera would draw.</summary>
    public sealed class CommandBuffer
    {
        public readonly struct DrawCall
        {
            public DrawCall(Renderer renderer, Material material, int submeshIndex, Color color)
            {
                Renderer = renderer;
                Material = material;
                SubmeshIndex = submeshIndex;
                Color = color;
            }

            public Renderer Renderer { get; }
            public Material Material { get; }
            public int SubmeshIndex { get; }
            /// <summary>The material's colour when the draw was recorded.</summary>
            public Color Color { get; }
        }

        private readonly List<DrawCall> m_draws = new();

        public string name { get; set; } = string.Empty;

        public IReadOnlyList<DrawCall> Draws => m_draws;

        /// <summary>
        /// The shaderPass argument is ignored, where Unity uses it to pick which pass of the
        /// material to draw.
        /// </summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) =>
            m_draws.Add(new DrawCall(renderer, material, submeshIndex, material ? material.color : Color.clear));

        public void Clear() => m_draws.Clear();

        /// <summary>
        /// This only empties the recorded draws, so the buffer stays usable. Unity's Release frees
        /// the buffer.
        /// </summary>
        public void Release() => m_draws.Clear();
    }
}
