/*
 * Assembles the figure's GameObject hierarchy from loaded data. It builds a root with a scaled
 * Model child, a bone tree rebuilt from parent indices, a skinned body with two materials, an
 * animator on Model, and named attachment points under chosen bones. The animator and attachment
 * transforms come back through out parameters for the caller to wire up.
 */
using UnityEngine;

namespace TheFather
{
    public static class FatherBuilder
    {
        public static GameObject Build(FatherData d, float scale, Shader shader, out FatherAnimator anim, out Transform[] attach)
        {
            var root = new GameObject("The Father");
            var model = new GameObject("Model");
            model.transform.SetParent(root.transform, false);
            model.transform.localScale = Vector3.one * scale;

            // A parent index must be lower than the child's own, since later entries are still
            // null when read; a negative index parents to Model.
            var bones = new Transform[d.BoneNames.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject(d.BoneNames[i]).transform;
                bones[i].SetParent(d.Parents[i] < 0 ? model.transform : bones[d.Parents[i]], false);
                bones[i].localPosition = d.RestPos[i];
                bones[i].localRotation = d.RestRot[i];
            }

            var body = new GameObject("Body");
            body.transform.SetParent(model.transform, false);
            var smr = body.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = d.Mesh;
            // Bone order follows the data, which the mesh's bone weights and bind poses index
            // into.
            smr.bones = bones;
            smr.rootBone = bones[0];
            // Skinning and bounds keep updating even while the renderer is off screen.
            smr.updateWhenOffscreen = true;
            if (shader != null)
            {
                // Material order follows submesh order: flesh for submesh 0, mask for submesh 1.
                smr.sharedMaterials = new[]
                {
                    MakeMat(shader, d.Flesh, 0.18f, "Father_Flesh"),
                    MakeMat(shader, d.Mask, 0.35f, "Father_Mask")
                };
            }

            anim = model.AddComponent<FatherAnimator>();
            anim.Bones = bones;
            anim.Data = d;

            attach = new Transform[d.Attach.Count];
            for (int i = 0; i < attach.Length; i++)
            {
                var a = d.Attach[i];
                attach[i] = new GameObject(a.Key).transform;
                // Each attachment is parented to a bone by index and placed at its stored local
                // offset.
                attach[i].SetParent(bones[a.Value.Key], false);
                attach[i].localPosition = a.Value.Value;
            }
            return root;
        }

        private static Material MakeMat(Shader shader, Texture2D tex, float smooth, string name)
        {
            // Not every shader has these properties, so each write is guarded.
            var m = new Material(shader) { name = name };
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", tex);
            }
            // Setting both _MainTex and _BaseMap lets the texture reach shaders that use either
            // name.
            if (m.HasProperty("_BaseMap"))
            {
                m.SetTexture("_BaseMap", tex);
            }
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", Color.white);
            }
            if (m.HasProperty("_Glossiness"))
            {
                m.SetFloat("_Glossiness", smooth);
            }
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", 0f);
            }
            m.mainTexture = tex;
            return m;
        }
    }
}
