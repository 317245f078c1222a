/*
 * Plays baked keyframe clips on a fixed bone list by writing local positions and rotations every
 * frame. Play starts a clip at once and discards queued ones, while Queue appends clips that start
 * in turn as each non-looping clip ends. A crossfade blends from the pose captured at the switch.
 * When a clip ends, the next queued clip starts before ClipFinished is raised with the finished
 * name, and Data and Bones must be set before Play.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheFather
{
    /// <summary>Plays TheFather's baked clips by setting his hierarchy's local transforms.</summary>
    public class FatherAnimator : MonoBehaviour
    {
        public Transform[] Bones;
        public FatherData Data;
        public float Speed = 1f;

        private FatherClip cur;
        private float t;
        /// <summary>
        /// Pending clip names with their crossfade lengths in seconds.
        /// </summary>
        private readonly Queue<KeyValuePair<string, float>> queue = new Queue<KeyValuePair<string, float>>();
        private Vector3[] fromPos;
        private Quaternion[] fromRot;
        private float fade;
        private float fadeLen;
        private bool reported;

        public string Current { get; private set; }
        public float Time01 { get { return cur != null ? Mathf.Clamp01(t / cur.Length) : 0f; } }
        public bool Finished { get { return cur != null && !cur.Loop && t >= cur.Length; } }
        public event System.Action<string> ClipFinished;

        public void Play(string clip, float crossFade = 0f)
        {
            queue.Clear();
            Begin(clip, crossFade);
        }

        public void Queue(string clip, float crossFade = 0f)
        {
            queue.Enqueue(new KeyValuePair<string, float>(clip, crossFade));
        }

        private void Begin(string clip, float crossFade)
        {
            FatherClip next;
            // An unknown name logs and returns, so the previous clip keeps playing; when called
            // from Play, the queue is already cleared.
            if (!Data.Clips.TryGetValue(clip, out next))
            {
                Debug.LogWarning("[TheFather] missing clip " + clip);
                return;
            }
            if (crossFade > 0f && Bones != null)
            {
                // Snapshots the current pose, which may itself be mid-fade, as the blend's start.
                fromPos = new Vector3[Bones.Length];
                fromRot = new Quaternion[Bones.Length];
                for (int i = 0; i < Bones.Length; i++)
                {
                    fromPos[i] = Bones[i].localPosition;
                    fromRot[i] = Bones[i].localRotation;
                }
                fade = 0f;
                fadeLen = crossFade;
            }
            else
            {
                fadeLen = 0f;
            }
            cur = next;
            Current = clip;
            t = 0f;
            reported = false;
            Apply();
        }

        private void Update()
        {
            if (cur == null || Bones == null)
            {
                return;
            }
            // Clip time scales with Speed, while the fade clock does not.
            t += Time.deltaTime * Speed;
            fade += Time.deltaTime;
            if (!cur.Loop && t >= cur.Length)
            {
                // A finished non-looping clip holds its last frame, and reported makes the finish
                // event fire once.
                t = cur.Length;
                if (!reported)
                {
                    reported = true;
                    string finished = Current;
                    if (queue.Count > 0)
                    {
                        var n = queue.Dequeue();
                        Begin(n.Key, n.Value);
                    }
                    if (ClipFinished != null)
                    {
                        ClipFinished(finished);
                    }
                    return;
                }
            }
            Apply();
        }

        private void Apply()
        {
            int nb = Bones.Length;
            // For a looping clip of 30 frames at 30 fps with t at 0.99, f is 29.7, so frames 29
            // and 0 blend with u of 0.7.
            float f = t * cur.Fps;
            int i0, i1;
            if (cur.Loop)
            {
                f %= cur.Frames;
                i0 = Mathf.FloorToInt(f);
                i1 = (i0 + 1) % cur.Frames;
            }
            else
            {
                // Non-looping clips stop on the last frame, matching a Length of (Frames - 1) /
                // Fps.
                f = Mathf.Min(f, cur.Frames - 1);
                i0 = Mathf.FloorToInt(f);
                i1 = Mathf.Min(i0 + 1, cur.Frames - 1);
            }
            float u = f - i0;
            // The crossfade weight eases from 0 to 1 over fadeLen seconds; without a crossfade it
            // is 1 and the snapshot arrays are never read.
            float w = fadeLen > 0f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(fade / fadeLen)) : 1f;
            for (int i = 0; i < nb; i++)
            {
                // Frame-major layout: bone i of frame k sits at k times the bone count plus i.
                var p = Vector3.Lerp(cur.Pos[i0 * nb + i], cur.Pos[i1 * nb + i], u);
                var r = Quaternion.Slerp(cur.Rot[i0 * nb + i], cur.Rot[i1 * nb + i], u);
                if (w < 1f)
                {
                    p = Vector3.Lerp(fromPos[i], p, w);
                    r = Quaternion.Slerp(fromRot[i], r, w);
                }
                Bones[i].localPosition = p;
                Bones[i].localRotation = r;
            }
        }
    }
}
