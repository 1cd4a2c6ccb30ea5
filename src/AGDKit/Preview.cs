/*
 * Renders a picture of every item registered this session when the game was started with -preview
 * on its command line. Each item's prefab is copied into the scene, shot by a temporary camera into
 * a 256 x 256 render texture and written to DataDir/preview/<item>.png; everything made for the shot
 * is destroyed straight after.
 */
using System;
using System.IO;
using UnityEngine;

namespace AGDKit
{
    /// <summary>Pictures of the items registered this session, on request.</summary>
    public static class Preview
    {
        const int Size = 256;

        /// <summary>
        /// Writes a PNG of each registered item when the command line holds -preview; otherwise
        /// does nothing.
        /// </summary>
        public static void RunIfRequested()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-preview") < 0) return;
            foreach (var item in ModWeapons.Registered)
            {
                if (item.prefab == null) continue;
                // Far below the level, so nothing of the map is in the shot.
                var at = new Vector3(0f, -1000f, 0f);
                // The copy has no parent, so unlike the prefab under Templates it is awake and drawn.
                var model = UnityEngine.Object.Instantiate(item.prefab, at, Quaternion.identity);
                var cam = new GameObject("AGDKit preview camera").AddComponent<Camera>();
                // The camera sits 1 back and 0.3 up, aimed at the model's origin.
                cam.transform.SetPositionAndRotation(at + new Vector3(0f, 0.3f, -1f), Quaternion.LookRotation(new Vector3(0f, -0.3f, 1f)));
                // A clear background of zero alpha leaves the PNG transparent around the item.
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                var rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                cam.targetTexture = rt;
                // Render draws the camera into rt at once, outside the frame's own rendering.
                cam.Render();
                // ReadPixels reads the active render texture, so rt is made active and the old one restored.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                var path = Path.Combine(Path.Combine(Kit.DataDir, "preview"), item.name + ".png");
                Art.SavePng(tex, path);
                Kit.Log("preview " + path);
                // The camera lets go of rt before it goes back to the pool of temporaries.
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                // Every item is shot at the same spot within one frame, so all is destroyed at once; with
                // Destroy, earlier models would still stand in later shots.
                UnityEngine.Object.DestroyImmediate(cam.gameObject);
                UnityEngine.Object.DestroyImmediate(model);
                UnityEngine.Object.DestroyImmediate(tex);
            }
        }
    }
}
