// Stand-in for the Unity engine's assets and rendering objects: meshes, textures (PNG size read
// from the header), shaders with their property names, materials, renderers, clips, sprites,
// canvases and the Debug log. Nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals;
        public Vector2[] uv;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;
        int[][] triangles = new int[0][];

        public int vertexCount { get { return vertices.Length; } }

        public int subMeshCount
        {
            get { return triangles.Length; }
            set { Array.Resize(ref triangles, value); }
        }

        public void SetTriangles(int[] indices, int submesh) { triangles[submesh] = indices; }

        // Nothing here renders, so bounds and tangents are not kept.
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public int anisoLevel;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            // The format and mipChain arguments are ignored here, unlike Unity, which keeps them
            // as the texture's format and its mip levels.
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the image's size from its PNG header; false for anything that isn't a PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also reads JPG data and fills in the pixels, while this stub takes
            // only the width and height from a PNG header.
            byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(png)) return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        static int BigEndian(byte[] b, int i) { return b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any shader name outside these three gives null here, while Unity finds every shader that
        /// is included in the build.
        /// </summary>
        static readonly Dictionary<string, string[]> builtIn = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_MainTex", "_Color", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap",
                                  "_DetailAlbedoMap", "_DetailNormalMap", "_MetallicGlossMap", "_OcclusionMap", "_ParallaxMap" } },
            { "Legacy Shaders/Diffuse", new[] { "_MainTex", "_Color" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
        };
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        internal string[] properties;

        public static Shader Find(string name)
        {
            if (!loaded.TryGetValue(name, out var s) && builtIn.TryGetValue(name, out var props))
            {
                loaded[name] = s = new Shader { name = name, properties = props };
            }
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Shader shader { get; private set; }

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
        }

        /// <summary>2000 is the opaque geometry queue.</summary>
        public int renderQueue = 2000;
        public Texture2D mainTexture { get { return values.TryGetValue("_MainTex", out var t) ? t as Texture2D : null; } set { values["_MainTex"] = value; } }

        public bool HasProperty(string name) { return shader != null && shader.properties.Contains(name); }
        public void SetTexture(string name, Texture2D value) { values[name] = value; }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetTextureScale(string name, Vector2 value) { values[name + "_ST.scale"] = value; }
        public void SetTextureOffset(string name, Vector2 value) { values[name + "_ST.offset"] = value; }
        // The stand-in's shaders have no keywords, so none is ever on.
        public void DisableKeyword(string keyword) { }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public bool updateWhenOffscreen;
    }

    public class AudioClip : Object { }
    public class Sprite : Object { }
    public class ScriptableObject : Object { }

    public class Canvas : Behaviour
    {
        /// <summary>The outermost canvas above this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("Exception: " + exception); }
    }
}
