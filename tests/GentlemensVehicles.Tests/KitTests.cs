// The kit as a mod uses it: a small mod loaded by the game from a temporary install folder whose
// assets/ the test writes; the preview through the start itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AGD.ModAPI;
using AGDKit;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test loads a small mod whose plugin only starts and stops the kit, using a fresh temporary
/// folder as its install root; Dispose deletes that folder.
/// </summary>
public class KitTests : World, IDisposable
{
    /// <summary>
    /// Plugin handed to StandInGame.LoadMod: loading calls Kit.Init with the mod context, and
    /// unloading calls Kit.Shutdown.
    /// </summary>
    sealed class KitMod : IModPlugin
    {
        public void OnLoad(IModContext context) => Kit.Init(context);
        public void OnUnload() => Kit.Shutdown();
    }

    /// <summary>
    /// A private field and overloaded private methods on a base class, so Reflect must look past
    /// the derived type to find them; Twice casts speed to int before doubling.
    /// </summary>
    class Base { float speed = 1; int Twice() => (int)speed * 2; int Twice(int a) => 2 * a; }
    class Derived : Base { }

    // A 3x2 PNG, rows top-down as in the file: red, green, blue over half-white, black, a dim grey.
    static readonly Color Red = new Color(1, 0, 0);
    /// <summary>
    /// Four bytes per pixel for six pixels, matching the 3x2 RGBA image that WritePng writes.
    /// </summary>
    static readonly byte[] Pixels = { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255, 255, 255, 128, 0, 0, 0, 255, 10, 20, 30, 40 };
    /// <summary>
    /// Each test instance gets its own temporary folder, so tests never see each other's written
    /// assets.
    /// </summary>
    readonly string Root = Directory.CreateTempSubdirectory("kit-tests").FullName;

    /// <summary>
    /// Loads the mod under the id kit-test, the prefix that appears in the expected log lines.
    /// </summary>
    void Init() => StandInGame.LoadMod("kit-test", Root, new KitMod());

    /// <summary>
    /// Writes text under Root/assets, creating any missing folders, and returns the full path;
    /// WritePng reuses it to get the folders and the path.
    /// </summary>
    string Write(string relative, string text)
    {
        var p = Path.Combine(Root, "assets", relative);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, text);
        return p;
    }

    void WritePng(string relative)
    {
        // Write leaves an empty file, then File.Create truncates it and opens it for the PNG
        // bytes.
        using var s = File.Create(Write(relative, ""));
        new StbImageWriteSharp.ImageWriter().WritePng(Pixels, 3, 2, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s);
    }

    // The file's pixel at Unity's (x, y): rows run bottom-up.
    static Color InFile(int x, int y)
    {
        // Worked offsets: InFile(0, 1) gives ((1-1)*3+0)*4 = 0, the file's first pixel; InFile(2,
        // 0) gives ((1-0)*3+2)*4 = 20, its last.
        int o = ((1 - y) * 3 + x) * 4;
        return new Color32(Pixels[o], Pixels[o + 1], Pixels[o + 2], Pixels[o + 3]);
    }

    /// <summary>
    /// Each channel may differ by less than 0.005, a little more than one 8-bit step (1/255, about
    /// 0.0039).
    /// </summary>
    static void Near(Color want, Color got) =>
        Assert.True(new[] { want.r - got.r, want.g - got.g, want.b - got.b, want.a - got.a }.All(d => Math.Abs(d) < 0.005f), want + " != " + got);

    [Fact]
    public void KitGivesPathsHostLookupsAndShutsDownNewestFirst()
    {
        Init();
        // Kit.Asset resolves a relative path under the install root's assets folder.
        Assert.Equal(Path.Combine(Root, "assets", "icons", "a.png"), Kit.Asset("icons/a.png"));
        var host = Kit.Host;
        // Templates is an inactive child of the host, so anything parented there stays dormant.
        Assert.Same(host.transform, Kit.Templates.parent);
        Assert.False(Kit.Templates.gameObject.activeSelf);
        Assert.Equal(("Bicycle", "Gadgets", "Vehicle"), (Kit.FindItem("Bicycle").name, Kit.FindPerk("Gadgets").name, Kit.Tag("Vehicle").name));
        // Lookups match names exactly: a lowercase or shortened name gives null.
        Assert.Null(Kit.FindItem("bicycle") ?? (object)Kit.FindPerk("Gadget") ?? Kit.Tag("vehicle"));
        var order = new List<int>();
        // Shutdown callbacks run newest first, and a throwing one is logged as a cleanup error
        // without stopping the rest, so the order comes out as 3 then 1.
        Kit.OnShutdown(() => order.Add(1));
        Kit.OnShutdown(() => throw new InvalidOperationException("boom"));
        Kit.OnShutdown(() => order.Add(3));
        StandInGame.UnloadMods();
        Run(0.1f);
        Assert.Equal(new[] { 3, 1 }, order);
        Logged("Error: [kit-test] cleanup: System.InvalidOperationException: boom");
        // The old host compares equal to null as a destroyed Unity object, while Kit.Host
        // afterwards still returns a live object.
        Assert.True(host == null);
        Assert.True(Kit.Host != null);
    }

    [Fact]
    public void ReflectReachesBasePrivatesConvertsAndWarns()
    {
        Init();
        var d = new Derived();
        Reflect.Set(d, "speed", 3.5);   // a double: reflection itself widens an int, not this
        Assert.Equal(3.5f, Reflect.Get<float>(d, "speed"));
        Assert.Equal((true, false), (Reflect.Has(d, "speed"), Reflect.Has(d, "pace")));
        // Has reports false for an unknown name, and setting that name only logs a warning naming
        // the runtime type.
        Reflect.Set(d, "pace", 1);
        Logged("Warning: [kit-test] no field Derived.pace");
        // Call picks the overload by argument count: Twice() gives (int)3.5 * 2 = 6 and Twice(4)
        // gives 8; with two arguments no overload fits, so MissingMethodException is thrown.
        Assert.Equal((6, 8), ((int)Reflect.Call(d, "Twice"), (int)Reflect.Call(d, "Twice", 4)));
        Assert.Throws<MissingMethodException>(() => Reflect.Call(d, "Twice", 1, 2));
    }

    [Fact]
    public void AnimReadsItemClipsAndBuildsOverrides()
    {
        Init();
        // Clip reads a slot from an item's override controller; Bicycle does not override Idle, so
        // the clip it returns carries the slot's own name.
        Assert.Equal("Bicycle_Use", Anim.Clip("Bicycle", Anim.Slots.Use).name);
        Assert.Equal(Anim.Slots.Idle, Anim.Clip("Bicycle", Anim.Slots.Idle).name);
        // An unknown item or an unknown slot returns null with a warning rather than throwing.
        Assert.Null(Anim.Clip("Unicycle", Anim.Slots.Use));
        Logged("Warning: [kit-test] Anim.Clip: no item/controller Unicycle");
        Assert.Null(Anim.Clip("Bicycle", "Jump"));
        Logged("Warning: [kit-test] Anim.Clip: slot Jump not found on Bicycle");

        var bike = Kit.FindItem("Bicycle").OverrideController;
        var aim = new AnimationClip { name = "MyAim" };
        // The unknown Jump key is skipped with a warning, so only the Aim slot is replaced.
        var oc = Anim.Override(bike, new Dictionary<string, AnimationClip> { [Anim.Slots.Aim] = aim, ["Jump"] = aim }, "Mine");
        // The new override shares the bicycle's base controller.
        Assert.Same(bike.runtimeAnimatorController, oc.runtimeAnimatorController);
        // Expected names start from the base clips with the bicycle's Use override at index 3; the
        // new override must also keep that entry, so it starts from the bicycle's overrides rather
        // than from the bare base.
        var played = StandInGame.BaseClips.ToArray();
        played[3] = "Bicycle_Use";
        Assert.Equal(played, bike.animationClips.Select(c => c.name));
        played[2] = "MyAim";
        Assert.Equal(played, oc.animationClips.Select(c => c.name));
        Logged("Warning: [kit-test] Anim.Override: unknown slot Jump");
    }

    [Fact]
    public void BundlesAreLoadedOnceReusedAndUnloadedOnShutdown()
    {
        Init();
        // The bundle file holds one line per asset: its type, then its name.
        var path = Write("props.bundle", "AnimationClip wave\n");
        var loaded = AssetBundle.LoadFromFile(path);
        // Bundles.Load hands back the AssetBundle already loaded from the same path instead of
        // loading it again.
        var props = Bundles.Load("props.bundle");
        Assert.Same(loaded, props.Bundle);
        // With the file deleted, the second Load can only be served from the cache.
        File.Delete(path);
        Assert.Same(loaded, Bundles.Load("props.bundle").Bundle);
        Assert.Equal("wave", props.Clip("wave").name);
        // Asking for a type the bundle lacks returns null, and the warning lists what the bundle
        // does contain.
        Assert.Null(props.Sprite("wave"));
        Logged("Warning: [kit-test] bundle props.bundle has no Sprite 'wave'. Contains: wave");
        // A missing file gives a handle with a null Bundle whose lookups return null, logged as a
        // warning and never as an error.
        var missing = Bundles.Load("gone.bundle");
        Assert.Null(missing.Bundle);
        Assert.Null(missing.Clip("wave"));
        Logged("Warning: [kit-test] missing bundle " + Path.Combine(Root, "assets", "gone.bundle"));
        Assert.Equal(0, Count("Error: "));
        // Unloading the mod unloads every bundle it loaded.
        StandInGame.UnloadMods();
        Assert.True(loaded == null);
        Assert.Empty(AssetBundle.GetAllLoadedAssetBundles());
    }

    [Fact]
    public void BundlePrefabsAreDormantCopiesWithUrpMaterials()
    {
        Init();
        WritePng("t.png");
        // Three materials: a Standard one with color, texture, glossiness and emission turned on,
        // a Standard one with an emission color but no keyword, and one already on URP Lit.
        Write("props.bundle", "Texture2D tex t.png\n" +
            "Material std Standard _Color=1,0,0,1 _MainTex=tex _Glossiness=0.8 _EmissionColor=0,1,0 _EMISSION=on\n" +
            "Material dull Standard _EmissionColor=0,1,0\n" +
            "Material lit Universal Render Pipeline/Lit _BaseColor=0,0,1\n" +
            "GameObject box\n  UnityEngine.MeshRenderer sharedMaterials=std,dull,lit\n");
        var props = Bundles.Load("props.bundle");
        // Prefab returns an inactive copy parented under Kit.Templates, not the bundle's own
        // asset.
        var go = props.Prefab("box");
        Assert.Same(Kit.Templates, go.transform.parent);
        Assert.False(go.activeInHierarchy);
        var mats = go.GetComponent<Renderer>().sharedMaterials;
        // Standard materials are converted to Lit, with _Color moved to _BaseColor, _MainTex to
        // _BaseMap and _Glossiness to _Smoothness; emission stays on only where the keyword was
        // on.
        Assert.All(mats, m => Assert.Equal("Universal Render Pipeline/Lit", m.shader.name));
        Assert.Equal(Red, mats[0].GetColor("_BaseColor"));
        Assert.Same(props.Texture("tex"), mats[0].GetTexture("_BaseMap"));
        Assert.Equal(0.8f, mats[0].GetFloat("_Smoothness"));
        Assert.True(mats[0].IsKeywordEnabled("_EMISSION"));
        Assert.Equal(new Color(0, 1, 0), mats[0].GetColor("_EmissionColor"));
        Assert.False(mats[1].IsKeywordEnabled("_EMISSION"));
        // A material that is already Lit is used as it is, not copied.
        Assert.Same(props.Asset<Material>("lit"), mats[2]);
        // The bundle's own prefab keeps its original material, so the conversion touched only the
        // copy.
        Assert.Equal("std", props.Asset<GameObject>("box").GetComponent<Renderer>().sharedMaterial.name);
    }

    [Fact]
    public void GimmicksMoveOverFrames()
    {
        Init();
        var prop = new GameObject("Prop");
        prop.transform.position = new Vector3(1, 2, 3);
        var spin = prop.AddComponent<Spin>();
        (spin.Axis, spin.Speed) = (Vector3.right, 90f);
        var bobbing = new GameObject("Bob");
        bobbing.transform.SetParent(prop.transform, false);
        bobbing.transform.localPosition = Vector3.up;
        var bob = bobbing.AddComponent<Bob>();
        (bob.Amplitude, bob.Frequency) = (0.5f, 1f);
        var shared = Models.Material(Color.white, null, 0.5f, 0f, Color.black);
        bobbing.AddComponent<MeshRenderer>().sharedMaterial = shared;
        // Glow must give the renderer its own material rather than edit the shared one.
        var glow = bobbing.AddComponent<Glow>();
        (glow.Color, glow.Min, glow.Max) = (Red, 1f, 3f);
        var light = Lights.Point(prop.transform, Red);

        float dt = (float)Math.Ceiling(Time.time) + 0.25f - Time.time;   // the clock goes on across tests: to a quarter past a second
        StandInPlayer.Frame(dt);
        // Spin turns about Axis at Speed degrees per second, so after dt the rotation is 90 * dt
        // about x.
        Assert.True(Quaternion.Angle(Quaternion.AngleAxis(90f * dt, Vector3.right), prop.transform.rotation) < 0.01f);
        // A quarter past a whole second with Frequency 1 puts Bob at its peak, 1 + 0.5 = 1.5, and
        // Glow at Red * Max; half a second later both reach the trough, 1 - 0.5 = 0.5 and Red *
        // Min.
        Assert.Equal(1.5f, bobbing.transform.localPosition.y, 4);
        var own = bobbing.GetComponent<Renderer>().sharedMaterial;
        Assert.NotSame(shared, own);
        Near(Red * 3f, own.GetColor("_EmissionColor"));
        StandInPlayer.Frame(0.5f);
        Assert.Equal(0.5f, bobbing.transform.localPosition.y, 4);
        Near(Red, own.GetColor("_EmissionColor"));

        // Lights.Point parents a shadowless point light to the transform, placed at its position.
        Assert.Equal((prop.transform, new Vector3(1, 2, 3)), (light.transform.parent, light.transform.position));
        Assert.Equal((LightType.Point, LightShadows.None, Red), (light.type, light.shadows, light.color));
    }

    [Fact]
    public void ArtLoadsRecolorsCopiesAndSavesPngs()
    {
        Init();
        WritePng("img/p.png");
        // Unity rows run bottom-up, so each loaded pixel is checked against InFile.
        var t = Art.Texture("img/p.png");
        Assert.Equal((3, 2), (t.width, t.height));
        for (int y = 0; y < 2; y++)
            for (int x = 0; x < 3; x++) Assert.Equal(InFile(x, y), t.GetPixel(x, y));
        // Textures are cached by path, and a missing file returns null with a warning.
        Assert.Same(t, Art.Texture("img/p.png"));
        Assert.Null(Art.Texture("img/none.png"));
        Logged("Warning: [kit-test] missing texture " + Path.Combine(Root, "assets", "img", "none.png"));

        // The sprite wraps the same cached texture, which is set to Clamp.
        var src = Art.Sprite("img/p.png");
        Assert.Same(t, src.texture);
        Assert.Equal(TextureWrapMode.Clamp, t.wrapMode);
        var before = t.GetPixels();
        var tint = new Color(0.2f, 0.4f, 0.6f);
        // Recolor writes a new texture and leaves the source pixels unchanged.
        var tinted = Art.Recolor(src, tint, "Tinted");
        Assert.Equal(before, t.GetPixels());
        var after = tinted.texture.GetPixels();
        for (int i = 0; i < before.Length; i++)
        {
            var c = before[i];
            // Luminance mixes the brightest channel (60%) with the channel mean (40%); the output
            // keeps 30% of the color plus the tint times lum * 0.945, with the original alpha. For
            // pure red, lum is about 0.733, so r is about 0.3 + 0.2 * 0.693 = 0.439.
            float lum = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) * 0.6f + (c.r + c.g + c.b) / 3f * 0.4f;
            var want = c * 0.3f + tint * (lum * 1.35f * 0.7f);
            want.a = c.a;
            Near(want, after[i]);
        }

        // Only the sprite's rect is copied: x 1, y 1, width 2, height 1 gives the pixels at (1,1)
        // and (2,1).
        var copy = Art.ReadableCopy(Sprite.Create(t, new Rect(1, 1, 2, 1), Vector2.zero));
        Assert.Equal(new[] { InFile(1, 1), InFile(2, 1) }, copy.GetPixels());
        // SavePng creates the missing nested folders, and reading the file back gives the same
        // pixels.
        Art.SavePng(copy, Kit.Asset("saved/deep/copy.png"));
        Assert.Equal(copy.GetPixels(), Art.Texture("saved/deep/copy.png").GetPixels());
    }

    [Fact]
    public void PreviewWritesOnePngPerItemOnlyWhenAsked()
    {
        // Locates the StandInHost build by swapping the test project's folder and name in this
        // test's own output path.
        var host = AppContext.BaseDirectory.Replace(Path.Combine("tests", "GentlemensVehicles.Tests"), Path.Combine("examples", "StandInHost"))
            .Replace("GentlemensVehicles.Tests", "StandInHost");
        foreach (var preview in new[] { true, false })
        {
            var tmp = Directory.CreateDirectory(Path.Combine(Root, preview ? "with" : "without")).FullName;
            // Runs the host with the arguments light_cycle and 0, adding -preview on the first
            // pass only.
            var args = "\"" + Path.Combine(host, "StandInHost.dll") + "\" light_cycle 0" + (preview ? " -preview" : "");
            var start = new ProcessStartInfo("dotnet", args) { RedirectStandardOutput = true, WorkingDirectory = tmp };
            start.Environment["TMPDIR"] = tmp;   // the stand-in's persistent data folder lies under the temp folder
            using var p = Process.Start(start);
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // child process.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0 && output.Contains("[gentlemens-vehicles] loaded"), output);
            // Each line ending in " registered" names an item as its third space-separated word,
            // which becomes the expected PNG name.
            var items = output.Split('\n').Where(l => l.EndsWith(" registered")).Select(l => l.Split(' ')[2] + ".png").ToList();
            Assert.Equal(3, items.Count);
            var dir = Path.Combine(tmp, "standin-player", "persistent", "ModData", Mod, "preview");
            // CreateDirectory makes the folder exist even when nothing was written, so the pass
            // without -preview compares against an empty list.
            var written = Directory.CreateDirectory(dir).GetFiles().Select(f => f.Name).OrderBy(n => n);
            Assert.Equal(preview ? items.OrderBy(n => n) : new string[0], written);
        }
    }

    /// <summary>
    /// Runs World's Dispose first, then deletes the temporary install folder and everything in it.
    /// </summary>
    void IDisposable.Dispose()
    {
        Dispose();
        Directory.Delete(Root, true);
    }
}
