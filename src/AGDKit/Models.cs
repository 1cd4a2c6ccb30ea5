/*
 * Builds the look of mod props. Material makes a URP/Lit material from a colour, an optional
 * texture, smoothness, metallic, emission and an optional normal map. LoadObj reads a Wavefront OBJ
 * from the mod's assets into a new GameObject with one mesh and one default material, mirrored in x
 * as Unity's own importer does. ModelBuilder puts collider-free primitive parts under one root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace AGDKit
{
    /// <summary>Materials and meshes for props.</summary>
    public static class Models
    {
        /// <summary>
        /// A new URP/Lit material. Emission is switched on, with the _EMISSION keyword, only when
        /// the emission colour is not black; a normal map turns on _NORMALMAP.
        /// </summary>
        public static Material Material(Color color, Texture2D texture, float smoothness, float metallic, Color emission, Texture2D normalMap = null)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.SetColor("_BaseColor", color);
            m.SetTexture("_BaseMap", texture);
            m.SetFloat("_Smoothness", smoothness);
            m.SetFloat("_Metallic", metallic);
            // URP ignores _EmissionColor unless _EMISSION is on; an emission with no colour leaves it off.
            if (emission.r > 0f || emission.g > 0f || emission.b > 0f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission);
            }
            // URP samples _BumpMap only while _NORMALMAP is on.
            if (normalMap != null)
            {
                m.SetTexture("_BumpMap", normalMap);
                m.EnableKeyword("_NORMALMAP");
            }
            return m;
        }

        /// <summary>
        /// The OBJ at assets/<paramref name="relative"/> as a GameObject named after the file. Reads
        /// v, vt, vn and f lines; polygons are fanned into triangles and negative indices count back
        /// from the end. A missing file is warned about and gives an empty object.
        /// </summary>
        public static GameObject LoadObj(string relative)
        {
            var p = Kit.Asset(relative);
            var go = new GameObject(Path.GetFileNameWithoutExtension(p));
            if (!File.Exists(p)) { Kit.Warn("missing model " + p); return go; }
            // v, vt and vn hold the file's lists; verts, uvs and norms get one entry per face corner.
            var v = new List<Vector3>();
            var vt = new List<Vector2>();
            var vn = new List<Vector3>();
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            foreach (var line in File.ReadAllLines(p))
            {
                // Split on runs of spaces or tabs. Keywords other than v, vt, vn and f are skipped.
                var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0) continue;
                // x is mirrored: OBJ files are right-handed and Unity is left-handed.
                if (f[0] == "v") v.Add(new Vector3(-F(f[1]), F(f[2]), F(f[3])));
                else if (f[0] == "vt") vt.Add(new Vector2(F(f[1]), F(f[2])));
                else if (f[0] == "vn") vn.Add(new Vector3(-F(f[1]), F(f[2]), F(f[3])));
                else if (f[0] == "f")
                {
                    // Each corner becomes its own vertex, since OBJ pairs positions, uvs and normals per
                    // corner. A corner without a uv or normal index gets zero.
                    int first = verts.Count;
                    for (int i = 1; i < f.Length; i++)
                    {
                        var ix = f[i].Split('/');
                        verts.Add(v[Index(ix[0], v.Count)]);
                        uvs.Add(ix.Length > 1 && ix[1] != "" ? vt[Index(ix[1], vt.Count)] : Vector2.zero);
                        norms.Add(ix.Length > 2 && ix[2] != "" ? vn[Index(ix[2], vn.Count)] : Vector3.zero);
                    }
                    // The face is fanned from its first corner: one triangle per later pair of corners.
                    // The mirror flips the winding, so each fan triangle is added in reverse order.
                    for (int i = first + 1; i + 1 < verts.Count; i++) { tris.Add(first); tris.Add(i + 1); tris.Add(i); }
                }
            }
            var mesh = new Mesh { name = go.name };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            // true computes the mesh bounds from the vertices.
            mesh.SetTriangles(tris, 0, true);
            // The file's normals are used when it has any; otherwise they are derived from the triangles.
            if (vn.Count > 0) mesh.normals = norms.ToArray();
            else mesh.RecalculateNormals();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Each model gets its own white material, so a caller can recolour it alone.
            go.AddComponent<MeshRenderer>().sharedMaterial = Material(Color.white, null, 0.3f, 0f, Color.black);
            return go;
        }

        // OBJ numbers always use a dot, so they are parsed without the machine's culture.
        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        // OBJ indices start at 1; a negative one counts back from the last element read so far.
        static int Index(string s, int count)
        {
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            return i < 0 ? count + i : i - 1;
        }
    }

    /// <summary>Collider-free primitive parts under one root, positioned in the root's space.</summary>
    public class ModelBuilder
    {
        readonly GameObject _root;
        /// <summary>Starts an empty root named <paramref name="name"/> at the scene origin.</summary>
        public ModelBuilder(string name) { _root = new GameObject(name); }

        /// <summary>An upright cylinder; Unity's cylinder is 2 units tall and 1 across, hence the scale.</summary>
        public void Cylinder(Material m, Vector3 centre, float height, float diameter)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The collider goes at once, not at the end of the frame, so the part never collides.
            UnityEngine.Object.DestroyImmediate(g.GetComponent<Collider>());
            g.transform.SetParent(_root.transform, false);
            g.transform.localPosition = centre;
            g.transform.localScale = new Vector3(diameter, height / 2f, diameter);
            g.GetComponent<Renderer>().sharedMaterial = m;
        }

        /// <summary>The root, holding every part added so far.</summary>
        public GameObject Build() { return _root; }
    }
}
