/*
 * Loads models from binary bundles embedded in the plugin assembly and attaches them to weapon
 * objects with shared materials. Get loads a bundle's models on first request and caches them.
 * Load checks the "HWM1" tag, reads each model as parts that each bring a colour, a finish,
 * vertices and part-local indices, and merges them into one Mesh with one submesh per part. Attach
 * builds a renderer whose material list lines up with those submeshes, taking each material from
 * MakeMaterial's cache keyed by material name alone.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace TaldaRo
{
    // Reads the mesh bundles the weapon scripts wear: .mesh files compiled into
    // the plugin as embedded resources, so the mod carries no loose asset
    // folder. Each weapon asks for a model by file and model name.
    internal static class MeshLibrary
    {
        /// <summary>
        /// One submesh's look; its index in Model.Parts equals its submesh index in Model.Mesh,
        /// which Attach relies on when it fills the material array.
        /// </summary>
        internal class Part
        {
            public string MaterialName;
            public Color Color;
            public float Smoothness;
            public float Metallic;
        }

        internal class Model
        {
            public string Name;
            public Mesh Mesh;
            public List<Part> Parts = new List<Part>();
        }

        /// <summary>
        /// File name to that bundle's models by name; a failed load is stored as null, so a missing
        /// or malformed file is not read again.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Model>> cache =
            new Dictionary<string, Dictionary<string, Model>>();

        // name in the bundle -> the model that wears it; null if the bundle or
        // the model is missing
        internal static Model Get(string file, string objectName)
        {
            Dictionary<string, Model> models;
            if (!cache.TryGetValue(file, out models))
            {
                models = Load(file);
                cache[file] = models;
            }
            Model found;
            // A model missing from a loaded bundle and a bundle that failed to load both give
            // null, so callers must check.
            return models != null && models.TryGetValue(objectName, out found) ? found : null;
        }

        private static Dictionary<string, Model> Load(string file)
        {
            // The resource name is the root namespace, the Assets folder and the file name joined
            // by dots, as manifest resource names are formed.
            string resource = "TaldaRo.Assets." + file;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    Plugin.Log.LogError("Embedded model '" + resource + "' is missing.");
                    return null;
                }
                using (var r = new BinaryReader(stream))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "HWM1")
                    {
                        Plugin.Log.LogError("'" + file + "' is not a HWM1 model.");
                        return null;
                    }
                    var result = new Dictionary<string, Model>();
                    // Layout after the tag, little-endian as BinaryReader reads it: a model count,
                    // then per model its name and part count, then per part its material name,
                    // four colour floats, smoothness, metallic, a vertex count with six floats
                    // each (position then normal), and an index count with one int each.
                    int count = r.ReadInt32();
                    for (int m = 0; m < count; m++)
                    {
                        var model = new Model { Name = ReadString(r) };
                        var vertices = new List<Vector3>();
                        var normals = new List<Vector3>();
                        var submeshes = new List<int[]>();
                        int parts = r.ReadInt32();
                        for (int p = 0; p < parts; p++)
                        {
                            var part = new Part { MaterialName = ReadString(r) };
                            part.Color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            part.Smoothness = r.ReadSingle();
                            part.Metallic = r.ReadSingle();
                            model.Parts.Add(part);

                            // Indices in the file count from each part's own first vertex; adding
                            // the vertices already read shifts them into the merged list, e.g.
                            // with 8 vertices from part 0, part 1's index 3 becomes 11.
                            int baseIndex = vertices.Count;
                            int nv = r.ReadInt32();
                            for (int v = 0; v < nv; v++)
                            {
                                vertices.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                                normals.Add(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                            }
                            int nt = r.ReadInt32();
                            var tris = new int[nt];
                            for (int t = 0; t < nt; t++)
                            {
                                tris[t] = r.ReadInt32() + baseIndex;
                            }
                            submeshes.Add(tris);
                        }
                        var mesh = new Mesh();
                        mesh.name = model.Name;
                        // Above this count the default 16-bit index buffer, which reaches only
                        // 65535, could not address every vertex, so 32-bit indices are used.
                        if (vertices.Count > 65000)
                        {
                            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        }
                        mesh.SetVertices(vertices);
                        mesh.SetNormals(normals);
                        mesh.subMeshCount = submeshes.Count;
                        for (int s = 0; s < submeshes.Count; s++)
                        {
                            mesh.SetTriangles(submeshes[s], s, false);
                        }
                        mesh.RecalculateBounds();
                        // Passing false keeps the vertex data readable from scripts after upload.
                        mesh.UploadMeshData(false);
                        model.Mesh = mesh;
                        // A second model with the same name in one bundle replaces the first.
                        result[model.Name] = model;
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Strings are stored as an int32 byte length followed by that many UTF-8 bytes.
        /// </summary>
        private static string ReadString(BinaryReader r)
        {
            int length = r.ReadInt32();
            return Encoding.UTF8.GetString(r.ReadBytes(length));
        }

        // Adds the model below a weapon part, with one shared material per
        // part name.
        private static readonly Dictionary<string, Material> materialCache = new Dictionary<string, Material>();

        /// <summary>
        /// Returns the new child object; the caller owns it, while the mesh and materials stay
        /// shared through the caches.
        /// </summary>
        internal static GameObject Attach(Model model, Transform parent, string name, Material template,
            Vector3 localPosition = default(Vector3))
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            // The child takes the parent's layer so it is rendered and culled like the weapon it
            // sits on.
            go.layer = parent.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
            var renderer = go.AddComponent<MeshRenderer>();

            // One material per part name, shared across every model so the
            // set doesn't mint copies per assembly.
            var materials = new Material[model.Parts.Count];
            for (int p = 0; p < materials.Length; p++)
            {
                materials[p] = MakeMaterial(template, model.Parts[p]);
            }
            renderer.sharedMaterials = materials;
            return go;
        }

        /// <summary>
        /// Built afresh on each read, so the plasma setting is read when a material is first made;
        /// a cached material keeps that value later.
        /// </summary>
        private static Dictionary<string, float> SelfLit
        {
            get
            {
                return new Dictionary<string, float>
                {
                    { "PR Body", Settings.PlasmaBodyGlow.Value },
                    { "Ice Crystal", 0.5f },
                    { "EC Crystal", 0.9f },
                };
            }
        }

        // A shared material with the given colour and finish, cached by name
        // like the model parts' materials.
        internal static Material MaterialFor(Material template, string name, Color color,
            float smoothness, float metallic)
        {
            return MakeMaterial(template, new Part
            {
                MaterialName = name, Color = color, Smoothness = smoothness, Metallic = metallic,
            });
        }

        // One material per distinct part name: a weapon's parts share
        // materials, and duplicating the template per part is costly.
        private static Material MakeMaterial(Material template, Part part)
        {
            Material material;
            // The key is the name only, so a later call with the same name gets the first
            // material, whatever template, colour or finish it passes.
            if (materialCache.TryGetValue(part.MaterialName, out material))
            {
                return material;
            }

            // Glow parts use the unlit sprite shader when it is available.
            if (part.MaterialName.StartsWith("Glow"))
            {
                Shader sprite = Shader.Find("Sprites/Default");
                if (sprite != null)
                {
                    material = new Material(sprite);
                    material.name = part.MaterialName;
                    Color glow = part.Color;
                    // Alpha is forced to 1 so a translucent part colour doesn't make the glow
                    // see-through; e.g. red (1,0,0) becomes (1,0.15,0.15) after the lerp below.
                    glow.a = 1f;
                    // The part's colour, opaque and slightly whitened.
                    material.color = Color.Lerp(glow, Color.white, 0.15f);
                    materialCache[part.MaterialName] = material;
                    return material;
                }
            }

            // Otherwise a copy of the template, or of Standard without one.
            material = template != null ? new Material(template) : new Material(Shader.Find("Standard"));
            material.name = part.MaterialName;

            // The template's textures are cleared so only the part's colour shows.
            foreach (string texProp in new[] { "_MainTex", "_BaseMap", "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap" })
            {
                if (material.HasProperty(texProp)) material.SetTexture(texProp, null);
            }
            foreach (string colorProp in new[] { "_Color", "_BaseColor" })
            {
                if (material.HasProperty(colorProp)) material.SetColor(colorProp, part.Color);
            }

            // Glow parts reach here only when the sprite shader is missing, and then glow at 2.5;
            // other names take their level from SelfLit, or 0.
            float emission = part.MaterialName.StartsWith("Glow")
                ? 2.5f
                : (SelfLit.TryGetValue(part.MaterialName, out float self) ? self : 0f);
            if (material.HasProperty("_EmissionColor"))
            {
                // Colour times emission scales every channel, e.g. (0.2,0.6,1) at 2.5 gives
                // (0.5,1.5,2.5), above 1 for an HDR glow.
                material.SetColor("_EmissionColor", part.Color * emission);
            }
            if (emission > 0f)
            {
                // Standard-style shaders skip emission unless this keyword is on, and the flag
                // lets the emission feed realtime global illumination.
                material.EnableKeyword("_EMISSION");
                material.globalIlluminationFlags = UnityEngine.MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }

            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", part.Metallic);
            foreach (string prop in new[] { "_Smoothness", "_Glossiness" })
            {
                if (material.HasProperty(prop)) material.SetFloat(prop, part.Smoothness);
            }
            // Caching here covers the template path; the sprite path caches its own result above.
            materialCache[part.MaterialName] = material;
            return material;
        }
    }
}
