/*
 * Small reusable pieces for props. These are components that spin, bob or pulse emission every
 * frame, a point-light maker, and texture and sprite helpers. Art loads PNGs from the mod's assets
 * folder with a cache per path, turns them into sprites, and recolours game sprites by copying
 * their pixels through a render texture, so the source sprite is left unchanged. The motion
 * components run in Update from scaled time, so they freeze when the time scale is zero.
 */
using UnityEngine;

namespace AGDKit
{
    /// <summary>Spins its transform.</summary>
    public class Spin : MonoBehaviour
    {
        public Vector3 Axis = Vector3.up;
        /// <summary>
        /// Degrees per second about Axis in local space, so 360 is one full turn per second.
        /// </summary>
        public float Speed = 360f;
        void Update() { transform.Rotate(Axis, Speed * Time.deltaTime, Space.Self); }
    }

    /// <summary>Sinusoidal bob.</summary>
    public class Bob : MonoBehaviour
    {
        public Vector3 Direction = Vector3.up;
        public float Amplitude = 0.05f;
        public float Frequency = 1.5f;
        /// <summary>
        /// The local position captured in Awake is the fixed centre, so any other change to the
        /// local position is overwritten on the next frame.
        /// </summary>
        Vector3 _start;
        void Awake() { _start = transform.localPosition; }
        /// <summary>
        /// The offset is Amplitude * sin(2π * Frequency * t). At a Frequency of 1.5 the object
        /// completes 1.5 cycles per second, swinging by ±Amplitude along Direction.
        /// </summary>
        void Update() { transform.localPosition = _start + Direction * (Mathf.Sin(Time.time * Frequency * Mathf.PI * 2f) * Amplitude); }
    }

    /// <summary>Pulsing URP emission.</summary>
    public class Glow : MonoBehaviour
    {
        public Color Color = Color.cyan;
        public float Min = 0.5f;
        public float Max = 2f;
        public float Frequency = 1f;
        Material _m;
        void Awake()
        {
            var r = GetComponent<Renderer>();
            // Renderer.material gives this object its own material copy, so the pulse does not
            // touch other objects sharing the original. Without a Renderer, Update does nothing.
            if (r != null) { _m = r.material; _m.EnableKeyword("_EMISSION"); }
        }
        void Update()
        {
            if (_m == null) return;
            // The sine is remapped to 0..1 and then used to lerp. With Min 0.5 and Max 2, the
            // emission swings between 0.5 and 2 times Color.
            float k = Mathf.Lerp(Min, Max, 0.5f + 0.5f * Mathf.Sin(Time.time * Frequency * Mathf.PI * 2f));
            _m.SetColor("_EmissionColor", Color * k);
        }
    }

    /// <summary>Small URP point lights for the props. Keep range small and shadows off.</summary>
    public static class Lights
    {
        public static Light Point(Transform parent, Color color, float intensity = 1.5f, float range = 3f)
        {
            var go = new GameObject("Light");
            // A new GameObject starts at the world origin, and SetParent with worldPositionStays
            // false keeps its local position at zero, so the light sits at the parent's origin.
            go.transform.SetParent(parent, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            return l;
        }
    }

    /// <summary>Texture/sprite loading and simple processing.</summary>
    public static class Art
    {
        /// <summary>
        /// The cache is keyed by the relative path exactly as given. A texture that has since been
        /// destroyed compares equal to null and is loaded again.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Texture2D> _tex = new System.Collections.Generic.Dictionary<string, Texture2D>();

        public static Texture2D Texture(string relative, bool linear = false)
        {
            if (_tex.TryGetValue(relative, out var t) && t != null) return t;
            var p = Kit.Asset(relative);
            if (!System.IO.File.Exists(p)) { Kit.Warn("missing texture " + p); return null; }
            // LoadImage resizes the texture to the image's own dimensions, so the 2x2 starting
            // size has no effect. Mipmaps are on, and linear selects non-sRGB sampling.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            ImageConversion.LoadImage(t, System.IO.File.ReadAllBytes(p));
            t.name = System.IO.Path.GetFileNameWithoutExtension(p);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            _tex[relative] = t;
            return t;
        }

        /// <summary>Sprite from a PNG in assets/.</summary>
        public static Sprite Sprite(string relative, float pixelsPerUnit = 50f)
        {
            var t = Texture(relative);
            if (t == null) return null;
            // The cached texture returned by Texture is changed here, so later Texture calls for
            // the same path also receive Clamp wrapping.
            t.wrapMode = TextureWrapMode.Clamp;
            var s = UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f), pixelsPerUnit);
            s.name = t.name;
            return s;
        }

        /// <summary>
        /// Return a NEW sprite whose texture is a recolour of <paramref name="src"/> (the game sprite unchanged):
        /// every pixel is blended 70% toward the tint scaled by the pixel's brightness.
        /// </summary>
        public static Sprite Recolor(Sprite src, Color tint, string name)
        {
            if (src == null) return null;
            var t = ReadableCopy(src);
            var px = t.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                // Brightness mixes the brightest channel at 60% with the channel mean at 40%. For
                // a pixel (1, 0.5, 0) it is 1 * 0.6 + 0.5 * 0.4 = 0.8.
                float lum = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) * 0.6f + (c.r + c.g + c.b) / 3f * 0.4f;
                // The target colour is the tint times brightness times 1.35, and the result keeps
                // 30% of the original colour.
                var o = Color.Lerp(c, new Color(tint.r * lum * 1.35f, tint.g * lum * 1.35f, tint.b * lum * 1.35f), 0.7f);
                o.a = c.a;                          // coverage is the game's, untouched
                px[i] = o;
            }
            t.SetPixels(px);
            t.Apply();
            t.name = name;
            var s = UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f), src.pixelsPerUnit);
            s.name = name;
            return s;
        }

        /// <summary>The tight actual-pixel copy of a sprite (<see cref="Sprite.textureRect"/>, or its rect
        /// when that is unavailable), so a pixel shader sees the glyph, not its atlas slot.</summary>
        public static Texture2D ReadableCopy(Sprite src)
        {
            Rect tr;
            try { tr = src.textureRect; }
            catch { tr = src.rect; }
            var from = src.texture;
            // The sprite's texture may not be readable from the CPU, so the whole texture is drawn
            // into a temporary render texture and read back from there.
            var rt = RenderTexture.GetTemporary(from.width, from.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(from, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            int w = Mathf.RoundToInt(tr.width), h = Mathf.RoundToInt(tr.height);
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // ReadPixels reads from the active render texture, and the rect is in texture pixel
            // coordinates, so only the sprite's own area lands in the copy.
            t.ReadPixels(new Rect(tr.x, tr.y, w, h), 0, 0);
            t.Apply();
            // The active target and the temporary render texture are both global render state, so
            // the previous target is restored and the temporary is released before returning.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return t;
        }

        public static void SavePng(Texture2D t, string path)
        {
            // Creates the parent folder first because WriteAllBytes does not create directories.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, t.EncodeToPNG());
        }
    }
}
