/*
 * Builds the two materials for The Father's skinned mesh by copying an opaque material from a game
 * denizen or item prefab, clearing its extra maps and keywords, and setting the painted texture as
 * its main texture. Apply is the entry point: it asks FindBase for the cached or newly found base
 * material, then calls Make once per texture. When no base is found, Make uses a built-in shader
 * instead, and UsedFallback records that.
 */
using System.Linq;
using UnityEngine;

namespace TheFather
{
    // Borrow the game's own look (from a game prefab's material) and swap in The Father's
    // painted texture. Only the flat main texture is used — no normal/emission/detail maps
    // from the base.
    internal static class FatherLook
    {
        /// <summary>
        /// Cached base material shared by every Apply call; it stays null while the search finds
        /// nothing.
        /// </summary>
        static Material baseMat;
        static bool searched;
        public static bool UsedFallback { get; private set; }

        static Material FindBase()
        {
            // Returns early only when a material was found; after a failed search, searched is
            // true but baseMat is null, so each call searches again.
            if (searched && baseMat != null) return baseMat;
            searched = true;
            try
            {
                var db = CL_AssetManager.GetFullCombinedAssetDatabase();
                var sources = new System.Collections.Generic.List<GameObject>();
                if (db != null)
                {
                    sources.AddRange(db.denizenPrefabs.Where(g => g != null));
                    sources.AddRange(db.itemPrefabs.Where(g => g != null));
                }

                // grub prefabs first, then anything skinned
                foreach (var go in sources.OrderBy(g =>
                    g.GetComponentInChildren<DEN_SlugGrub>(true) != null ? 0 :
                    g.GetComponentInChildren<SkinnedMeshRenderer>(true) != null ? 1 : 2))
                {
                    // Prefabs are ranked as grub, then skinned, then other, and OrderBy keeps the
                    // list order within a rank. The first usable material on any renderer wins, so
                    // a prefab whose materials all fail is passed over for the next one.
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                        foreach (var m in r.sharedMaterials)
                        {
                            if (!Usable(m)) continue;
                            baseMat = m;
                            Plugin.Log.LogInfo("The Father uses shader '" + m.shader.name + "' (from " + go.name + ")");
                            return baseMat;
                        }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Shader search failed: " + e.Message); }
            // Reached when the database is null, nothing qualifies or the search throws; Apply
            // then reports a fallback.
            return null;
        }

        static bool Usable(Material m)
        {
            // Render queues below 2450 come before Unity's alpha-tested and transparent queues.
            return m != null && m.shader != null && m.mainTexture != null
                && m.renderQueue < 2450                       // opaque only
                && m.HasProperty("_MainTex");
        }

        public static void Apply(SkinnedMeshRenderer smr, FatherData d)
        {
            if (smr == null) return;
            var b = FindBase();
            UsedFallback = (b == null);
            // Unity pairs sharedMaterials index 0 with submesh 0, so Flesh goes on the first
            // submesh and Mask on the second.
            smr.sharedMaterials = new[]
            {
                Make(b, d.Flesh, "Father_Flesh"),
                Make(b, d.Mask,  "Father_Mask"),
            };
        }

        static Material Make(Material b, Texture2D tex, string name)
        {
            Material m;
            if (b != null)
            {
                // The copy keeps the base shader and settings; the loop clears each listed map the
                // shader has, so only the painted texture shows.
                m = new Material(b);
                m.name = name;
                foreach (var prop in new[] { "_BumpMap", "_NormalMap", "_EmissionMap", "_DetailAlbedoMap",
                                             "_DetailNormalMap", "_MetallicGlossMap", "_OcclusionMap",
                                             "_SpecGlossMap", "_ParallaxMap" })
                    if (m.HasProperty(prop)) m.SetTexture(prop, null);
                // Keywords are turned off along with the maps, and emission colour is forced to
                // black.
                m.DisableKeyword("_NORMALMAP");
                m.DisableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                // A white tint with unit scale and zero offset stops the base's colour and tiling
                // from changing the new texture.
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                if (m.HasProperty("_MainTex"))
                {
                    m.SetTextureScale("_MainTex", Vector2.one);
                    m.SetTextureOffset("_MainTex", Vector2.zero);
                }
            }
            else
            {
                // Tried by name in order until one is found.
                var sh = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")
                      ?? Shader.Find("Unlit/Texture");
                m = new Material(sh);
                m.name = name;
                // Low smoothness, set only when the chosen shader has that property.
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.15f);
            }
            m.mainTexture = tex;
            return m;
        }
    }
}
