/*
 * Reads a little-endian binary file into bone, mesh, texture, clip and attachment data. Load takes
 * the sections in fixed order: a four-character tag and a skipped int, the bones with rest and
 * bind poses, vertex arrays, submesh triangles, encoded textures, animation clips and attachment
 * points. Counts are int32 values, and each string is an int32 byte length followed by UTF-8
 * bytes. A wrong tag throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace TheFather
{
    public class FatherClip
    {
        public string Name;
        public float Fps;
        public int Frames;
        public bool Loop;
        public Vector3[] Pos;       // frame-major, then bone
        public Quaternion[] Rot;

        /// <summary>
        /// A looping clip's last frame blends back to its first, so it lasts Frames / Fps; a
        /// non-looping clip ends on its last frame, so 31 frames at 30 fps last exactly 1 second.
        /// </summary>
        public float Length { get { return (Loop ? Frames : Frames - 1) / Fps; } }
    }

    public class FatherData
    {
        public string[] BoneNames;
        public int[] Parents;
        public Vector3[] RestPos;
        public Quaternion[] RestRot;
        public Matrix4x4[] BindPoses;
        public Mesh Mesh;
        public Texture2D Flesh;
        public Texture2D Mask;
        public Dictionary<string, FatherClip> Clips = new Dictionary<string, FatherClip>();
        /// <summary>
        /// Each attachment pairs a name with a bone index and a local offset.
        /// </summary>
        public List<KeyValuePair<string, KeyValuePair<int, Vector3>>> Attach = new List<KeyValuePair<string, KeyValuePair<int, Vector3>>>();

        private static string RS(BinaryReader r)
        {
            int n = r.ReadInt32();
            return Encoding.UTF8.GetString(r.ReadBytes(n));
        }

        private static Vector3 V3(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        /// <summary>
        /// Components are read in x, y, z, w order.
        /// </summary>
        private static Quaternion Q(BinaryReader r) { return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

        public static FatherData Load(byte[] bytes)
        {
            var d = new FatherData();
            using (var r = new BinaryReader(new MemoryStream(bytes)))
            {
                if (new string(r.ReadChars(4)) != "FTHR")
                {
                    throw new Exception("father.bin: bad header");
                }
                // This int is read only to advance past it.
                r.ReadInt32();
                int nb = r.ReadInt32();
                d.BoneNames = new string[nb];
                d.Parents = new int[nb];
                d.RestPos = new Vector3[nb];
                d.RestRot = new Quaternion[nb];
                d.BindPoses = new Matrix4x4[nb];
                for (int i = 0; i < nb; i++)
                {
                    d.BoneNames[i] = RS(r);
                    d.Parents[i] = r.ReadInt32();
                    d.RestPos[i] = V3(r);
                    d.RestRot[i] = Q(r);
                    var m = new Matrix4x4();
                    // Sixteen floats per bind pose, column by column, since the inner loop walks
                    // the rows.
                    for (int c = 0; c < 4; c++)
                    {
                        for (int row = 0; row < 4; row++) { m[row, c] = r.ReadSingle(); }
                    }
                    d.BindPoses[i] = m;
                }

                int nv = r.ReadInt32();
                var vert = new Vector3[nv];
                var nrm = new Vector3[nv];
                var uv = new Vector2[nv];
                var bw = new BoneWeight[nv];
                // Vertex attributes come in separate blocks: every position, then every normal,
                // then every UV.
                for (int i = 0; i < nv; i++) { vert[i] = V3(r); }
                for (int i = 0; i < nv; i++) { nrm[i] = V3(r); }
                for (int i = 0; i < nv; i++) { uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle()); }
                // All four bone indices for every vertex come before any weights, so the indices
                // are buffered and paired with weights read in the next loop.
                var idx = new int[nv * 4];
                for (int i = 0; i < nv * 4; i++) { idx[i] = r.ReadInt32(); }
                for (int i = 0; i < nv; i++)
                {
                    bw[i] = new BoneWeight
                    {
                        boneIndex0 = idx[i * 4], boneIndex1 = idx[i * 4 + 1], boneIndex2 = idx[i * 4 + 2], boneIndex3 = idx[i * 4 + 3],
                        weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle()
                    };
                }
                var mesh = new Mesh { name = "TheFather" };
                // Above 65000 vertices the mesh switches to 32-bit indices, since the 16-bit
                // format cannot address more than 65535.
                if (nv > 65000)
                {
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                mesh.vertices = vert;
                mesh.normals = nrm;
                mesh.uv = uv;
                mesh.boneWeights = bw;
                mesh.bindposes = d.BindPoses;
                int nsub = r.ReadInt32();
                // Each submesh is an int32 index count followed by that many indices.
                mesh.subMeshCount = nsub;
                for (int s = 0; s < nsub; s++)
                {
                    int nt = r.ReadInt32();
                    var tris = new int[nt];
                    for (int i = 0; i < nt; i++) { tris[i] = r.ReadInt32(); }
                    mesh.SetTriangles(tris, s);
                }
                // Bounds and tangents are computed only after every attribute and triangle list is
                // set, since tangents need normals and UVs.
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                d.Mesh = mesh;

                int ntex = r.ReadInt32();
                for (int i = 0; i < ntex; i++)
                {
                    string name = RS(r);
                    int n = r.ReadInt32();
                    var px = r.ReadBytes(n);
                    // The 2 by 2 size is a placeholder; LoadImage resizes the texture to the
                    // decoded image.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Father_" + name };
                    tex.LoadImage(px);
                    // Point filtering and clamping keep texels sharp and stop the edges from
                    // wrapping.
                    tex.filterMode = FilterMode.Point;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.anisoLevel = 0;
                    // A texture named flesh goes to Flesh; any other name goes to Mask, so if
                    // several others appear, the last one read wins.
                    if (name == "flesh")
                    {
                        d.Flesh = tex;
                    }
                    else
                    {
                        d.Mask = tex;
                    }
                }

                int nc = r.ReadInt32();
                for (int i = 0; i < nc; i++)
                {
                    // Initializer fields are evaluated in written order, matching the file: name,
                    // fps, frame count, then the loop flag as a nonzero int.
                    var clip = new FatherClip
                    {
                        Name = RS(r), Fps = r.ReadSingle(), Frames = r.ReadInt32(), Loop = r.ReadInt32() != 0
                    };
                    clip.Pos = new Vector3[clip.Frames * nb];
                    clip.Rot = new Quaternion[clip.Frames * nb];
                    for (int f = 0; f < clip.Frames; f++)
                    {
                        for (int b = 0; b < nb; b++)
                        {
                            // Position and rotation alternate per bone within each frame, stored
                            // frame-major to match FatherAnimator's index math.
                            clip.Pos[f * nb + b] = V3(r);
                            clip.Rot[f * nb + b] = Q(r);
                        }
                    }
                    // A later clip with the same name replaces the earlier one.
                    d.Clips[clip.Name] = clip;
                }

                int na = r.ReadInt32();
                for (int i = 0; i < na; i++)
                {
                    string name = RS(r);
                    int bi = r.ReadInt32();
                    d.Attach.Add(new KeyValuePair<string, KeyValuePair<int, Vector3>>(name, new KeyValuePair<int, Vector3>(bi, V3(r))));
                }
            }
            return d;
        }
    }
}
