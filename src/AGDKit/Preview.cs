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
    public static class Preview
    {
        const int Size = 256;

        public static void RunIfRequested()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-preview") < 0) return;
            foreach (var item in ModWeapons.Registered)
            {
                if (item.prefab == null) continue;
                // Far below the level, so nothing of the map is in the shot.
                var at = new Vector3(0f, -1000f, 0f);
                var model = UnityEngine.Object.Instantiate(item.prefab, at, Quaternion.identity);
                var cam = new GameObject("AGDKit preview camera").AddComponent<Camera>();
                cam.transform.SetPositionAndRotation(at + new Vector3(0f, 0.3f, -1f), Quaternion.LookRotation(new Vector3(0f, -0.3f, 1f)));
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                var rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                cam.targetTexture = rt;
                cam.Render();
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                var path = Path.Combine(Path.Combine(Kit.DataDir, "preview"), item.name + ".png");
                Art.SavePng(tex, path);
                Kit.Log("preview " + path);
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.DestroyImmediate(cam.gameObject);
                UnityEngine.Object.DestroyImmediate(model);
                UnityEngine.Object.DestroyImmediate(tex);
            }
        }
    }
}
