// Stand-in for Unity's rendering data: Shader, Material, Renderer, MeshRenderer, MeshFilter, Mesh, Camera,
// Light and GameObject.CreatePrimitive. Own code; nothing is drawn: Camera.Render only clears its target.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps rendering state as plain data. Materials hold property, keyword, tag and pass sets
    /// that are copied when a renderer takes its own instance. Meshes validate triangles before
    /// storing them per submesh. CreatePrimitive builds a quad or lathe mesh once per type, caches
    /// it and shares one default material across every primitive.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Rectangle, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Shader : Object
    {
        static readonly string[] s_game = { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit",
            "Universal Render Pipeline/Simple Lit", "Universal Render Pipeline/Particles/Unlit" };
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        Shader() { }
        public bool isSupported { get; private set; }

        public static Shader Find(string name)
        {
            var s = Named(name);
            return s.isSupported ? s : null;
        }

        // Any name gives a shader object (a bundle's material may name one the game lacks); only the game's are supported.
        internal static Shader Named(string name)
        {
            if (s_shaders.TryGetValue(name, out var s) && s != null) return s;
            return s_shaders[name] = new Shader { name = name, isSupported = s_game.Contains(name) };
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> m_props = new Dictionary<string, object>();
        HashSet<string> m_keywords = new HashSet<string>(), m_offPasses = new HashSet<string>();
        Dictionary<string, string> m_tags = new Dictionary<string, string>();
        int m_queue = -1;

        Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_props = new Dictionary<string, object>(source.m_props);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_offPasses = new HashSet<string>(source.m_offPasses);
            m_tags = new Dictionary<string, string>(source.m_tags);
            m_queue = source.m_queue;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Reports only properties set on this material, unlike Unity, which answers from the
        /// properties its shader declares.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => m_props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public Texture GetTexture(string name) => m_props.TryGetValue(name, out var v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) m_tags.Remove(tag); else m_tags[tag] = value; }
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) m_offPasses.Remove(passName); else m_offPasses.Add(passName); }
        // -1 means the shader's own queue; the game's URP shaders use Geometry (2000).
        public int renderQueue { get => m_queue >= 0 ? m_queue : 2000; set => m_queue = value; }
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        [NonSerialized] Material m_instance;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        // Gives this renderer its own copy of its first material unless it already has one, as Unity does.
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m != null && m != m_instance) sharedMaterial = m_instance = new Material(m) { name = m.name + " (Instance)" };
                return sharedMaterial;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        List<int[]> m_subMeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count > Math.Max(value, 0)) m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
                while (m_subMeshes.Count < value) m_subMeshes.Add(new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        /// <summary>
        /// Unity keeps UV channels 0 to 7; this stub stores channel 0 only and throws for any
        /// other.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => m_uv = channel == 0 ? uvs.ToArray() : throw new ArgumentOutOfRangeException(nameof(channel), "only uv channel 0 is kept");
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (!Valid(triangles)) return;
            m_subMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        bool Valid(int[] t)
        {
            if (t.Length % 3 == 0 && t.All(i => i >= 0 && i < m_vertices.Length)) return true;
            Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            return false;
        }

        public void Clear()
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uv = new Vector2[0];
            m_subMeshes = new List<int[]> { new int[0] };
            bounds = default;
        }
        public void MarkDynamic() { }   // a GPU buffer hint; there is no GPU

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = m_vertices[0], hi = lo;
            foreach (var v in m_vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Area-weighted face normals summed per vertex; Unity's front faces wind clockwise.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var t in m_subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(m_vertices[t[i + 1]] - m_vertices[t[i]], m_vertices[t[i + 2]] - m_vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
    }

    public sealed class Camera : Behaviour
    {
        Matrix4x4 m_projection;
        bool m_customProjection;
        float m_aspect = -1f;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        // Without a target the stand-in has no screen; it takes a 16:9 one.
        public float aspect { get => m_aspect > 0f ? m_aspect : targetTexture != null ? (float)targetTexture.width / targetTexture.height : 16f / 9f; set => m_aspect = value; }
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public static Camera main => Live<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && !c.gameObject.m_asset && c.gameObject.CompareTag("MainCamera"));

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (m_customProjection) return m_projection;
                float f = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), n = nearClipPlane, fa = farClipPlane;
                return new Matrix4x4 { m00 = f / aspect, m11 = f, m22 = -(fa + n) / (fa - n), m23 = -2f * fa * n / (fa - n), m32 = -1f };
            }
            set { m_projection = value; m_customProjection = true; }
        }
        public void ResetProjectionMatrix() => m_customProjection = false;

        // Draws no renderer; the target is only cleared to the background colour.
        public void Render()
        {
            if (targetTexture != null && (clearFlags == CameraClearFlags.Skybox || clearFlags == CameraClearFlags.SolidColor))
                for (int i = 0; i < targetTexture.m_pixels.Length; i++) targetTexture.m_pixels[i] = backgroundColor;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new Dictionary<PrimitiveType, Mesh>();
        static Material s_defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!s_primitives.TryGetValue(type, out var mesh) || mesh == null) s_primitives[type] = mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_defaultMaterial == null) s_defaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_defaultMaterial;
            // Plane and Quad get no collider here, unlike Unity, which gives both a MeshCollider.
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>().size = Vector3.one; break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>().radius = 0.5f; break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder:
                    var c = go.AddComponent<CapsuleCollider>(); c.radius = 0.5f; c.height = 2f; break;
            }
            return go;
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            if (type == PrimitiveType.Cube)
                foreach (var n in new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left })
                {
                    Vector3 b = n.y == 0f ? Vector3.up : Vector3.forward, a = Vector3.Cross(n, b);
                    Quad(v, uv, t, n * 0.5f, a * 0.5f, b * 0.5f);
                }
            else if (type == PrimitiveType.Plane) Quad(v, uv, t, Vector3.zero, Vector3.left * 5f, Vector3.back * 5f);
            else if (type == PrimitiveType.Quad) Quad(v, uv, t, Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f);
            else
            {
                // A lathe: rings of (radius, height) turned about the y axis; repeated rings give hard edges.
                var rings = new List<Vector2>();
                if (type == PrimitiveType.Cylinder)
                    rings.AddRange(new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                else
                {
                    float shift = type == PrimitiveType.Capsule ? 0.5f : 0f;
                    for (int k = 0; k <= 8; k++)
                    {
                        float a = (k / 8f - 0.5f) * Mathf.PI;
                        var p = new Vector2(0.5f * Mathf.Cos(a), 0.5f * Mathf.Sin(a));
                        if (shift > 0f) { if (k <= 4) rings.Add(p - new Vector2(0f, shift)); if (k >= 4) rings.Add(p + new Vector2(0f, shift)); }
                        else rings.Add(p);
                    }
                }
                const int S = 12;
                for (int k = 0; k < rings.Count; k++)
                    for (int j = 0; j <= S; j++)
                    {
                        float phi = j * 2f * Mathf.PI / S;
                        v.Add(new Vector3(rings[k].x * Mathf.Cos(phi), rings[k].y, rings[k].x * Mathf.Sin(phi)));
                        uv.Add(new Vector2((float)j / S, (float)k / (rings.Count - 1)));
                        if (k == 0 || j == S) continue;
                        int i11 = k * (S + 1) + j + 1, i10 = i11 - 1, i01 = i11 - S - 1, i00 = i01 - 1;
                        t.AddRange(new[] { i00, i10, i11, i00, i11, i01 });
                    }
            }
            var m = new Mesh { name = type.ToString() };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0, true);
            m.RecalculateNormals();
            return m;
        }

        // Two clockwise triangles facing Cross(b, a) around a centre.
        static void Quad(List<Vector3> v, List<Vector2> uv, List<int> t, Vector3 c, Vector3 a, Vector3 b)
        {
            int i = v.Count;
            v.AddRange(new[] { c - a - b, c - a + b, c + a + b, c + a - b });
            uv.AddRange(new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) });
            t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
    }
}
