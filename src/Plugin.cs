/*
 * Awake binds every config entry, loads the model data from father.bin beside the plugin assembly,
 * and applies Harmony hooks for the optional console registry and the quest system. Update
 * re-registers two console commands whenever a new console instance appears, and ticks the quests
 * once the data has loaded. Spawning goes through GetTemplate, which builds one inactive,
 * scene-persistent template. SpawnNearPlayer and SpawnAtCrosshair clone that template and activate
 * the copy. OmniBridge reaches the optional registry only through reflection, so the plugin works
 * without it.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TheFather
{
    /// <summary>
    /// The soft dependency lets the plugin load whether or not the registry plugin is installed.
    /// </summary>
    [BepInPlugin(GUID, "The Father", "1.2.0")]
    [BepInDependency("com.wkmods.omniconsole", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.wkmods.thefather";

        /// <summary>
        /// Set in Awake; static code uses it to start coroutines.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<string> Line;
        internal static ConfigEntry<string> TextColor;
        internal static ConfigEntry<int> GrubCount;
        internal static ConfigEntry<bool> RefillGrubs;
        internal static ConfigEntry<float> TextTime;

        /// <summary>
        /// Null when father.bin failed to load; GetTemplate and the quest tick both check it.
        /// </summary>
        internal static FatherData Data;

        // quests
        internal static ConfigEntry<bool> QuestsEnabled;
        internal static ConfigEntry<bool> SilosIntro;
        internal static ConfigEntry<bool> QuestGrubs, QuestBarnacles, QuestFetch, QuestBuddy;
        internal static ConfigEntry<bool> ShowTracker;
        internal static ConfigEntry<int> BarnacleTarget;
        internal static ConfigEntry<int> GiveUpAfter;
        internal static ConfigEntry<string> BreakroomKeywords;
        internal static ConfigEntry<string> BuddyName;
        internal static ConfigEntry<string> FetchKeywords;
        internal static ConfigEntry<string> GrubQuestRegions;

        /// <summary>
        /// Built once by GetTemplate and kept across scene loads.
        /// </summary>
        static GameObject template;
        /// <summary>
        /// The last console instance the commands were registered on; a different instance triggers
        /// registration again.
        /// </summary>
        CommandConsole lastConsole;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // The default of 0.42 times the 8.4 m model gives about 3.5 m; SpawnNearPlayer uses
            // the same product for its clearance checks.
            Scale = Config.Bind("The Father", "Scale", 0.42f,
                "Size multiplier (1.0 = Blender size, ~8.4 m tall). 0.42 is about 3.5 m.");
            Line = Config.Bind("The Father", "Line",
                "Give these to the mother will ya?", "What he says when you interact with him.");
            TextColor = Config.Bind("The Father", "TextColor", "#C8141E",
                "Colour of his psychic text (hex).");
            TextTime = Config.Bind("The Father", "TextTime", 5f,
                "Seconds his text stays on screen.");
            GrubCount = Config.Bind("The Father", "GrubCount", 3,
                "How many grubs he holds out (max 3 on the hand).");
            RefillGrubs = Config.Bind("The Father", "RefillGrubs", false,
                "(Unused when quests are on.)");

            QuestsEnabled = Config.Bind("Quests", "Enabled", true,
                "He appears in every breakroom (first time you enter it) and gives side quests.");
            SilosIntro = Config.Bind("Quests", "AppearAtSilosStart", true,
                "He also crawls out when you first spawn in Silos.");
            BreakroomKeywords = Config.Bind("Quests", "BreakroomKeywords", "interlude,breakroom,saferoom,break room",
                "Extra level-name words that count as a breakroom (levels flagged as safe areas always count).");
            QuestGrubs = Config.Bind("Quests", "GrubQuest", true, "Give the Mother the grubs he hands you.");
            QuestBarnacles = Config.Bind("Quests", "BarnacleQuest", true, "Kill barnacles before the next breakroom.");
            QuestFetch = Config.Bind("Quests", "FetchQuest", true, "Bring him a specific item.");
            QuestBuddy = Config.Bind("Quests", "BuddyQuest", true, "Keep a Calming Buddy safe until the next region.");
            BarnacleTarget = Config.Bind("Quests", "BarnaclesToKill", 3, "how many barnacles you have to kill");
            GrubQuestRegions = Config.Bind("Quests", "GrubQuestRegions", "abyss",
                "the grub quest only shows up in these regions (the one before the nest)");
            GiveUpAfter = Config.Bind("Quests", "GiveUpAfterMeetings", 3,
                "Unfinished grub/fetch quests are dropped after this many meetings.");
            BuddyName = Config.Bind("Quests", "BuddyItemName", "Calming Buddy", "Item name he hands out for the buddy quest.");
            FetchKeywords = Config.Bind("Quests", "FetchItems", "bean,piton,pill,injector,flare,rebar,food,ration,battery,bandage,rope,soda,can",
                "Words used to pick fetch-quest items (any item whose name contains one).");
            ShowTracker = Config.Bind("Quests", "ShowTracker", true, "Show the current quest in the top-left corner.");

            try
            {
                string gameDir = Path.GetDirectoryName(Info.Location);
                // Info.Location is the plugin DLL's path, so father.bin must sit in the same
                // folder.
                Data = FatherData.Load(File.ReadAllBytes(Path.Combine(gameDir, "father.bin")));
                Log.LogInfo("The Father loaded: " + Data.Mesh.vertexCount + " verts, " + Data.BoneNames.Length
                    + " bones, clips: " + string.Join(", ", Data.Clips.Keys.ToArray()));
            }
            catch (Exception e)
            {
                Log.LogError("Could not load father.bin: " + e);
                // Returning here skips every Harmony patch. Update still registers the commands,
                // but spawning returns null because Data is null.
                return;
            }

            var harmony = new Harmony(GUID);
            // Each hook set is tried separately, so a failure in one does not stop the other.
            try { OmniBridge.TryPatch(harmony); }
            catch (Exception e) { Log.LogWarning("OmniConsole hook failed: " + e.Message); }

            try { Quests.Patch(harmony); }
            catch (Exception e) { Log.LogWarning("Quest hooks failed: " + e.Message); }
        }

        void Update()
        {
            // Re-register the console command whenever the console object is recreated
            // (belts + suspenders alongside the OmniConsole patch).
            var cc = CommandConsole.instance;
            if (cc != null && cc != lastConsole)
            {
                lastConsole = cc;
                try
                {
                    // The old command is removed before each build, so the name is registered
                    // fresh on the new console.
                    CommandConsole.RemoveCommand("spawnfather");
                    CommandConsole.BuildCommand("spawnfather", args =>
                        CommandConsole.Log(SpawnAtCrosshair() != null
                            ? "The Father rises."
                            : "Couldn't spawn The Father (see BepInEx log).")
                    ).Description("Spawn The Father at your crosshair  <color=#C8141E>[The Father]</color>");
                }
                catch (Exception e) { Log.LogWarning("Command registration failed: " + e.Message); }

                try
                {
                    CommandConsole.RemoveCommand("fatherquest");
                    // Prints the quest HUD text, or a fixed message when no quest is active.
                    CommandConsole.BuildCommand("fatherquest", args =>
                        CommandConsole.Log(Quests.Current == Quests.Q.None
                            ? "No quest from The Father right now."
                            : Quests.HudText())
                    ).Description("Show The Father's current quest  <color=#C8141E>[The Father]</color>");
                }
                catch { }
            }

            if (Data != null)
            {
                // Quest errors are caught every frame but logged only on every 600th frame, so a
                // repeating error does not flood the log.
                try { Quests.Tick(); }
                catch (Exception e) { if (Time.frameCount % 600 == 0) Log.LogWarning("Quest tick: " + e.Message); }
            }
        }

        // ---- near-player spawn -------------------------------
        internal static GameObject SpawnNearPlayer()
        {
            // Returns null when there is no template or player, or when neither Camera.main nor
            // the player supplies a camera.
            var pref = GetTemplate();
            var player = ENT_Player.GetPlayer();
            var cam = Camera.main;
            if (pref == null || player == null) return null;
            if (cam == null) cam = player.cam;
            if (cam == null) return null;

            // Rays skip the Ignore Raycast layer and the player's own layer, so the player's
            // colliders never block a candidate spot.
            int mask = ~Physics.IgnoreRaycastLayer & ~(1 << player.gameObject.layer);
            Vector3 eye = cam.transform.position;
            // Flattened view direction; when looking almost straight up or down, its squared
            // length falls under 0.01 and the player's forward is used instead.
            Vector3 fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.01f) fwd = player.transform.forward;
            fwd.Normalize();
            float height = 8.4f * Scale.Value;

            // The 40 candidates are tried angle by angle, each with its four distances in order.
            // Straight ahead at 5.5 m comes first, then 4.5, 7 and 3.5 m, then ±25°, ±50° and so
            // on, ending directly behind.
            float[] angles = { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 120f, -120f, 180f };
            float[] distances = { 5.5f, 4.5f, 7f, 3.5f };
            foreach (float a in angles)
            {
                foreach (float dist in distances)
                {
                    Vector3 dir = Quaternion.Euler(0f, a, 0f) * fwd;
                    Vector3 target = eye + dir * dist;
                    // Skipped if anything blocks the straight line from the eye to the spot.
                    if (Physics.Linecast(eye, target, mask, QueryTriggerInteraction.Ignore)) continue;
                    // Needs floor within 6 m below the spot that is no steeper than about 45°
                    // (normal.y of at least 0.7).
                    if (!Physics.Raycast(target, Vector3.down, out RaycastHit down, 6f, mask, QueryTriggerInteraction.Ignore)) continue;
                    if (down.normal.y < 0.7f) continue;
                    // Clearance scales with size. At Scale 0.42 the height is about 3.53 m, so the
                    // upward ray is about 3 m, and the sphere of radius 0.9 sits about 1.59 m
                    // above the floor.
                    if (Physics.Raycast(down.point + Vector3.up * 0.2f, Vector3.up, height * 0.85f, mask, QueryTriggerInteraction.Ignore)) continue;
                    if (Physics.CheckSphere(down.point + Vector3.up * (height * 0.45f), 0.9f * Scale.Value / 0.42f, mask, QueryTriggerInteraction.Ignore)) continue;

                    // LookRotation(-dir) turns him back toward the eye; the clone of the inactive
                    // template must be activated.
                    var go = UnityEngine.Object.Instantiate(pref, down.point, Quaternion.LookRotation(-dir));
                    go.name = "The Father";
                    go.SetActive(true);
                    return go;
                }
            }
            Log.LogInfo("No clear floor spot for The Father here.");
            return null;
        }

        /// <summary>
        /// Builds the model once, applies the materials and the denizen component, and caches the
        /// result. The template stays inactive so its components do not run, and DontDestroyOnLoad
        /// keeps the cache valid across scene changes.
        /// </summary>
        internal static GameObject GetTemplate()
        {
            if (template != null) return template;
            if (Data == null) return null;

            var go = FatherBuilder.Build(Data, Scale.Value, null, out FatherAnimator anim, out Transform[] points);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);

            var smr = go.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // The material search runs here, on the first template build, not in Awake.
            FatherLook.Apply(smr, Data);

            var den = go.AddComponent<DEN_TheFather>();
            den.Setup(anim, points);

            template = go;
            return template;
        }

        /// <summary>
        /// Places him at the nearest ray hit along the view within 200 m that is not part of the
        /// player; with no such hit, he appears 6 m ahead.
        /// </summary>
        internal static GameObject SpawnAtCrosshair()
        {
            var pref = GetTemplate();
            if (pref == null) return null;

            var cam = Camera.main;
            var player = ENT_Player.GetPlayer();
            if (cam == null && player != null) cam = player.cam;
            if (cam == null) return null;

            Vector3 spawn = cam.transform.position + cam.transform.forward * 6f;
            // Unity's RaycastAll returns hits in no set order, hence the sort by distance.
            var hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 200f,
                                          ~0, QueryTriggerInteraction.Ignore);
            foreach (var h in hits.OrderBy(h => h.distance))
            {
                if (player != null && h.collider.transform.IsChildOf(player.transform)) continue;
                spawn = h.point;
                break;
            }

            // Rotation is identity here, unlike SpawnNearPlayer, which faces him back toward the
            // player.
            var go = UnityEngine.Object.Instantiate(pref, spawn, Quaternion.identity);
            go.name = "The Father";
            go.SetActive(true);
            return go;
        }
    }

    /// <summary>
    /// Adds The Father as a spawnable entry to the optional console registry, found only by type
    /// name so nothing is needed at compile time.
    /// </summary>
    internal static class OmniBridge
    {
        static System.Reflection.MethodInfo addMethod;
        static Type entryType, catType;

        public static void TryPatch(Harmony h)
        {
            var reg = AccessTools.TypeByName("OmniConsole.Registry");
            // Without the registry, only the built-in command is available.
            if (reg == null) { Plugin.Log.LogInfo("OmniConsole not found — use the 'spawnfather' command."); return; }

            entryType = AccessTools.TypeByName("OmniConsole.SpawnEntry");
            catType = AccessTools.TypeByName("OmniConsole.Category");
            addMethod = AccessTools.Method(reg, "Add");

            // The postfix runs after every Build call and adds the entry each time the registry is
            // built.
            h.Patch(AccessTools.Method(reg, "Build"),
                postfix: new HarmonyMethod(typeof(OmniBridge), nameof(BuildPostfix)));
            Plugin.Log.LogInfo("Registered with OmniConsole: spawn the_father");
        }

        static void BuildPostfix()
        {
            try
            {
                var prefab = Plugin.GetTemplate();
                // Builds the template here if it does not exist yet; without data, nothing is
                // added.
                if (prefab == null || addMethod == null) return;
                var entry = Activator.CreateInstance(entryType);
                Set(entry, "displayName", "The Father");
                // The category is parsed from its enum member name, so that name must exist in the
                // enum.
                Set(entry, "category", Enum.Parse(catType, "Denizen"));
                Set(entry, "source", "The Father mod");
                Set(entry, "prefab", prefab);
                addMethod.Invoke(null, new[] { entry });

                // The shared All list is then sorted in place by category number, then by key
                // ignoring case; clearing and refilling keeps the same list object.
                var all = AccessTools.Field(AccessTools.TypeByName("OmniConsole.Registry"), "All").GetValue(null);
                if (all is System.Collections.IList list)
                {
                    var sorted = list.Cast<object>()
                        .OrderBy(x => (int)Get(x, "category")).ThenBy(x => (string)Get(x, "key"), StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    list.Clear();
                    foreach (var e in sorted) list.Add(e);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Adding The Father to OmniConsole failed: " + e.Message); }
        }

        /// <summary>
        /// Type.GetField(string) finds public fields only; a missing field gives null, the call
        /// throws, and BuildPostfix catches it.
        /// </summary>
        static void Set(object o, string f, object v) => o.GetType().GetField(f).SetValue(o, v);
        static object Get(object o, string f) => o.GetType().GetField(f).GetValue(o);
    }
}
