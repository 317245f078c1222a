/*
 * Shows The Father's lines through a copy of the Mother's psychic-communication HUD element, or
 * through plain GUI text when that element or the UI layout group is missing. Find locates the HUD
 * prefab, the darken value and the voice clip, and caches them in static fields. Say and Font both
 * call Find first. Say spawns the element, starts the subtitle and audio, and schedules the
 * element's destruction. It also runs a coroutine that keeps the text colour fixed while the line
 * is shown.
 */
using System;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;

namespace TheFather
{
    // The Mother's own on-screen text: clone of her psychic-communication HUD element,
    // fed with Show + PlaySubtitle + her audio clip. We also keep it red and destroy it
    // afterwards.
    internal static class FatherVoice
    {
        static HUD_CustomElement_PsychicCommunication prefab;
        static AudioClip clip;
        /// <summary>
        /// Default darken amount, replaced by the communicator's value when one is found.
        /// </summary>
        static float darken = 0.05f;

        static bool Find()
        {
            // Only a found prefab is cached; while nothing is found, every call searches again and
            // logs the warning again.
            if (prefab != null) return true;
            try
            {
                UT_PsychicCommunicator comm = null;
                if (DEN_Mother.instance != null) comm = DEN_Mother.instance.psychicCommunicator;

                // Second source: the first denizen prefab in the asset database that has a Mother
                // with a communicator.
                if (comm == null)
                {
                    var db = CL_AssetManager.GetFullCombinedAssetDatabase();
                    if (db != null)
                        foreach (var g in db.denizenPrefabs)
                        {
                            if (g == null) continue;
                            var mom = g.GetComponentInChildren<DEN_Mother>(true);
                            if (mom != null && mom.psychicCommunicator != null) { comm = mom.psychicCommunicator; break; }
                        }
                }
                if (comm == null)
                {
                    // prefer one that lives under a Mother
                    comm = Resources.FindObjectsOfTypeAll<UT_PsychicCommunicator>()
                        .Where(c => c.psychicCommunicationPrefab != null)
                        .OrderBy(c => c.GetComponentInParent<DEN_Mother>() != null ? 0 : 1)
                        .FirstOrDefault();
                }
                if (comm != null)
                {
                    prefab = comm.psychicCommunicationPrefab;
                    darken = comm.darken;
                    clip = comm.clip;
                    // With no direct clip, the clip is fetched by ID from the clip handler; if
                    // that throws, clip stays null and Say plays no audio.
                    if (clip == null && comm.clipHandler != null && !string.IsNullOrEmpty(comm.clipHandlerID))
                    {
                        try { clip = comm.clipHandler.GetSound(comm.clipHandlerID); } catch { }
                    }
                }
                // Last resort: any loaded HUD element that is not placed in a valid scene.
                if (prefab == null)
                    prefab = Resources.FindObjectsOfTypeAll<HUD_CustomElement_PsychicCommunication>()
                        .FirstOrDefault(h => !h.gameObject.scene.IsValid());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mother's voice lookup failed: " + e.Message); }

            if (prefab == null)
                Plugin.Log.LogWarning("Couldn't find the Mother's psychic text; using a plain fallback.");
            return prefab != null;
        }

        public static TMP_FontAsset Font()
        {
            // Returns the font of the prefab's subtitle text, or null when there is no prefab or
            // TMP text component.
            if (!Find()) return null;
            try
            {
                var tmp = prefab.subtitleText != null ? prefab.subtitleText.GetComponent<TMP_Text>() : null;
                return tmp != null ? tmp.font : null;
            }
            catch { return null; }
        }

        public static void Say(string text)
        {
            float time = Plugin.TextTime.Value;
            // A colour string that cannot be parsed falls back to a dark red.
            if (!ColorUtility.TryParseHtmlString(Plugin.TextColor.Value, out var col))
                col = new Color(0.78f, 0.08f, 0.12f);

            // The prefab is needed to clone and the layout group as its parent; if either is
            // missing, plain text is used.
            if (Find() && CL_UIManager.instance != null && CL_UIManager.instance.customElementLayoutGroup != null)
            {
                try
                {
                    var el = GameObject.Instantiate(prefab, CL_UIManager.instance.customElementLayoutGroup);
                    // The frame count makes ids differ between lines said on different frames.
                    el.id = "thefather-psychic-" + Time.frameCount;
                    el.gameObject.SetActive(true);

                    var tmp = el.subtitleText != null ? el.subtitleText.GetComponent<TMP_Text>() : null;
                    if (tmp != null)
                    {
                        tmp.color = col;
                        tmp.faceColor = col;
                    }

                    el.Show(time, darken);
                    el.PlaySubtitle(text);
                    if (clip != null) el.PlayAudio(clip, 2f);

                    // Timings come from TextTime. With 5 s, the element is destroyed after 11 s
                    // and the colour is held for 10 s, so the coroutine ends first.
                    GameObject.Destroy(el.gameObject, time + 6f);
                    Plugin.Instance.StartCoroutine(KeepRed(tmp, col, time + 5f));
                }
                catch (Exception e)
                {
                    // Any exception from cloning or the HUD calls switches to plain text for this
                    // line only.
                    Plugin.Log.LogWarning("Psychic text failed, using fallback: " + e.Message);
                    FallbackText.Show(text, col, time);
                }
            }
            else
            {
                FallbackText.Show(text, col, time);
            }
        }

        static IEnumerator KeepRed(TMP_Text tmp, Color col, float t)
        {
            // Runs once per frame until t seconds pass or the text object is destroyed, setting
            // color again whenever it differs; faceColor is not rechecked.
            float end = Time.time + t;
            while (tmp != null && Time.time < end)
            {
                if (tmp.color != col) tmp.color = col;
                yield return null;
            }
        }
    }

    // Backup text if the game's psychic text can't be found: plain on-screen text.
    internal class FallbackText : MonoBehaviour
    {
        string text;
        Color col;
        /// <summary>
        /// Time.time at which the text is fully faded.
        /// </summary>
        float until;
        GUIStyle style;

        /// <summary>
        /// Creates a standalone object that draws the text in OnGUI and destroys itself half a
        /// second after the text time ends.
        /// </summary>
        public static void Show(string text, Color col, float time)
        {
            var go = new GameObject("TheFather_Text");
            var t = go.AddComponent<FallbackText>();
            t.text = text;
            t.col = col;
            t.until = Time.time + time;
            GameObject.Destroy(go, time + 0.5f);
        }

        void OnGUI()
        {
            // Built lazily inside OnGUI because Unity's GUI.skin can only be used during GUI
            // calls. The font size is fixed from the screen height at that moment, e.g. 1080 px
            // gives 49.
            if (style == null)
                style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Screen.height / 22,
                    wordWrap = true
                };
            // Alpha is the time left, clamped to 0..1: fully opaque until the last second, then
            // fading, e.g. 0.3 s left gives 0.3.
            style.normal.textColor = new Color(col.r, col.g, col.b, Mathf.Clamp01(until - Time.time));
            // The box spans the middle 70% of the width, from 62% to 82% of the screen height.
            GUI.Label(new Rect(Screen.width * 0.15f, Screen.height * 0.62f, Screen.width * 0.7f, Screen.height * 0.2f),
                      text, style);
        }
    }
}
