/*
 * Scans the game's combined asset database for item prefabs and builds three lazily cached
 * lookups: a grub item, a buddy item, and a filtered list of fetch-quest items. Each result is
 * kept in static fields after the first call. HUD pulls quest text from Quests.HudText and shows
 * it top-left. It uses a TextMeshPro label on the game's root canvas when one can be built, and
 * otherwise an IMGUI label on a persistent GameObject. Refreshes are throttled to four per second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TheFather
{
    /// <summary>Finds the game items the Father hands out.</summary>
    internal static class Gifts
    {
        static Item_Object grub, buddy;
        static List<Item_Object> fetch;
        /// <summary>
        /// buddySearched makes a Buddy search final even when it finds nothing, so the search and
        /// its log line run once; logged limits the full item dump to one log line.
        /// </summary>
        static bool buddySearched, logged;

        /// <summary>Every item/denizen/entity prefab the game knows about (combined asset database).</summary>
        static IEnumerable<GameObject> AllItems()
        {
            var db = CL_AssetManager.GetFullCombinedAssetDatabase();
            if (db == null) return Enumerable.Empty<GameObject>();
            return db.itemPrefabs.Concat(db.denizenPrefabs).Concat(db.entityPrefabs).Where(g => g != null);
        }

        /// <summary>
        /// Returns the prefab's Item_Object only when it carries itemData, so callers can filter
        /// unusable prefabs with a plain null check.
        /// </summary>
        static Item_Object IO(GameObject g)
        {
            var io = g.GetComponent<Item_Object>();
            return (io != null && io.itemData != null) ? io : null;
        }

        public static Item_Object Grub()
        {
            // A null result is not remembered, so while no grub is found every call rescans the
            // database; exceptions are swallowed and leave grub null.
            if (grub != null) return grub;
            try
            {
                foreach (var g in AllItems())
                {
                    if (g.GetComponent<DEN_SlugGrub>() != null && IO(g) != null) { grub = IO(g); break; }
                }
            }
            catch { }
            return grub;
        }

        public static Item_Object Buddy()
        {
            if (buddy != null || buddySearched) return buddy;
            buddySearched = true;
            try
            {
                var items = AllItems().Select(IO).Where(i => i != null).ToList();
                // Three passes in priority order: the configured BuddyName inside itemName, then
                // "calm" anywhere in itemName, prefabName or object name, then "buddy" in
                // itemName; an empty BuddyName matches the first item.
                buddy = items.FirstOrDefault(i => (i.itemData.itemName ?? "").ToLowerInvariant().Contains(Plugin.BuddyName.Value.ToLowerInvariant()))
                     ?? items.FirstOrDefault(i => (i.itemData.itemName + " " + i.itemData.prefabName + " " + i.gameObject.name).ToLowerInvariant().Contains("calm"))
                     ?? items.FirstOrDefault(i => (i.itemData.itemName ?? "").ToLowerInvariant().Contains("buddy"));
            }
            catch { }
            Plugin.Log.LogInfo(buddy != null ? "Calming Buddy item: " + buddy.itemData.itemName : "Couldn't find a Calming Buddy item — that quest is disabled.");
            return buddy;
        }

        /// <summary>Ordinary collectable-looking items used by fetch quests.</summary>
        public static List<Item_Object> FetchCandidates()
        {
            // fetch is set to an empty list before scanning, so a scan that throws caches that
            // empty list and is not retried.
            if (fetch != null) return fetch;
            fetch = new List<Item_Object>();
            try
            {
                var bad = new[] { "grub", "hammer", "key", "floppy", "disk", "buddy", "calm", "artifact", "note", "debug", "test", "dev" };
                // Keeps the first item per prefabName, so two prefabs sharing prefabName "cup"
                // yield one candidate.
                var all = AllItems().Select(IO).Where(i => i != null && !string.IsNullOrEmpty(i.itemData.itemName)
                        && !string.IsNullOrEmpty(i.itemData.prefabName))
                    .GroupBy(i => i.itemData.prefabName).Select(g => g.First()).ToList();   // one per unique item

                if (!logged) { logged = true; Plugin.Log.LogInfo("Items the game knows: " + string.Join(", ", all.Select(i => i.itemData.itemName + " [" + i.itemData.prefabName + "]").ToArray())); }

                // Exclusion is by substring, so an item named "Keycard" is dropped because it
                // contains "key".
                var safe = all.Where(i => !bad.Any(b => (i.itemData.itemName + " " + i.itemData.prefabName).ToLowerInvariant().Contains(b))).ToList();
                // A setting of " Cup, ,Bottle" becomes ["cup", "bottle"]; blank entries are
                // dropped.
                var wish = Plugin.FetchKeywords.Value.Split(',').Select(k => k.Trim().ToLowerInvariant()).Where(k => k.Length > 0).ToList();
                fetch = safe.Where(i => wish.Any(w => (i.itemData.itemName + " " + i.itemData.prefabName).ToLowerInvariant().Contains(w))).ToList();
                // When no keyword matches, every non-excluded item becomes a fetch candidate.
                if (fetch.Count == 0) fetch = safe;
                Plugin.Log.LogInfo("Fetch-quest items: " + string.Join(", ", fetch.Select(i => i.itemData.itemName).ToArray()));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Fetch item scan failed: " + e.Message); }
            return fetch;
        }
    }

    /// <summary>A quest tracker in the top-left corner, with an IMGUI fallback.</summary>
    internal static class HUD
    {
        static TMPro.TextMeshProUGUI tmp;
        static bool tried;
        static GUIHost host;
        static float next;
        static string text = "";

        public static void Update()
        {
            // Unscaled time keeps the tracker updating while the game's time scale is zero.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;

            text = Quests.HudText();
            // Empty text hides both display paths, since GUIHost skips drawing empty text.
            if (!Plugin.ShowTracker.Value) text = "";

            // After the first attempt, Create is retried only when a quarter-second tick lands on
            // a frame divisible by 120.
            if (tmp == null && (!tried || Time.frameCount % 120 == 0)) Create();

            if (tmp != null)
            {
                tmp.text = text;
                // An unparsable colour setting falls back to red.
                if (!ColorUtility.TryParseHtmlString(Plugin.TextColor.Value, out var col)) col = Color.red;
                tmp.color = col;
            }
            else
            {
                // The fallback host is created once and survives scene loads.
                if (host == null) { var go = new GameObject("TheFather_QuestHUD"); UnityEngine.Object.DontDestroyOnLoad(go); host = go.AddComponent<GUIHost>(); }
                host.text = text;
            }
        }

        class GUIHost : MonoBehaviour
        {
            public string text = "";
            GUIStyle st;
            void OnGUI()
            {
                if (string.IsNullOrEmpty(text)) return;
                // The style is built on first draw because GUI.skin is only usable inside OnGUI;
                // at 1080 pixels tall the font is 1080/45 = 24, never below 14.
                if (st == null) st = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(14, Screen.height / 45), fontStyle = FontStyle.Bold };
                if (!ColorUtility.TryParseHtmlString(Plugin.TextColor.Value, out var col)) col = Color.red;
                st.normal.textColor = col;
                GUI.Label(new Rect(24, 18, Screen.width * 0.6f, 60), text, st);
            }
        }

        static void Create()
        {
            tried = true;
            try
            {
                var panel = CL_UIManager.instance;
                // Returning without setting tmp keeps the IMGUI fallback active until a later
                // retry finds the UI manager ready.
                if (panel == null || panel.customElementLayoutGroup == null) return;
                var canvas = panel.customElementLayoutGroup.GetComponentInParent<Canvas>();
                if (canvas == null) return;
                canvas = canvas.rootCanvas;

                var font = FatherVoice.Font();
                var go = new GameObject("TheFather_QuestTracker", typeof(RectTransform));
                go.transform.SetParent(canvas.transform, false);
                var rt = (RectTransform)go.transform;
                // Anchoring and pivoting at the top-left places the label 28 units right of and 24
                // units below the root canvas corner.
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(28f, -24f);
                rt.sizeDelta = new Vector2(900f, 90f);

                tmp = go.AddComponent<TMPro.TextMeshProUGUI>();
                if (font != null) tmp.font = font;
                tmp.fontSize = 26f;
                tmp.textWrappingMode = TMPro.TextWrappingModes.Normal;
                tmp.raycastTarget = false;
                tmp.richText = true;
                tmp.alignment = TMPro.TextAlignmentOptions.TopLeft;
                // Clearing the fallback text stops the IMGUI label from drawing once the
                // TextMeshPro label takes over.
                if (host != null) host.text = "";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Quest tracker HUD failed, using fallback: " + e.Message);
                // Resetting tmp sends later updates to the IMGUI fallback and allows Create to be
                // retried.
                tmp = null;
            }
        }
    }
}
