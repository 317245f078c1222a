/*
 * Runs one quest at a time for the mod's spawned character, keeping all state in static fields
 * that are shared by the polling, patch and dialogue paths. Tick is polled; at most every half
 * second it resets state when the game manager instance changes, tracks level and region changes,
 * and schedules a spawn near the player on the first visit to each breakroom or early in a silo
 * level. Harmony postfixes installed by Patch count barnacle kills and grubs taken by the Mother.
 * BuildPlan runs per conversation: it reports progress, hands out a trinket or a failure line, and
 * issues the next quest. Grub eligibility reads the level description stored by Tick, so Tick must
 * have run on the current level before BuildPlan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TheFather
{
    internal static class Quests
    {
        /// <summary>
        /// None means no quest is active; ResetRun and Clear both return Current to it.
        /// </summary>
        public enum Q { None, Grubs, Barnacles, Fetch, Buddy }

        public static Q Current = Q.None;
        /// <summary>
        /// Progress counts toward Target, and Meetings counts conversations held while the current
        /// quest is still open.
        /// </summary>
        public static int Progress, Target, Meetings;
        public static bool Completed, Failed;
        /// <summary>
        /// Clear does not reset this; BuildPlan gives "lost" and "barnacles" their own failure
        /// lines and uses a generic line for anything else.
        /// </summary>
        public static string FailReason = "";

        // fetch
        public static Item_Object FetchPrefab;
        /// <summary>
        /// Clear leaves this set, but nothing reads it once FetchPrefab is null.
        /// </summary>
        public static string FetchName = "";

        // buddy
        public static Item BuddyItem;
        static object buddyRegion;

        /// <summary>
        /// Holds the type of the last cleared quest, so GiveNewQuest can avoid handing out the same
        /// type twice in a row.
        /// </summary>
        static Q lastType = Q.None;
        /// <summary>
        /// These are compared by reference; a different game manager instance counts as a new run.
        /// </summary>
        static object lastGMan, lastLevel, lastRegion;
        /// <summary>
        /// nextTick throttles Tick, and runStartTime anchors the 90-second window for the silo
        /// intro spawn.
        /// </summary>
        static float nextTick, runStartTime = -1f;
        /// <summary>
        /// A value of -1 means no spawn is pending; any positive value is the time of the next
        /// spawn attempt.
        /// </summary>
        static float spawnAt = -1f;
        static int spawnTries;
        static string hereDesc = "";
        /// <summary>
        /// Holds level instance IDs, so each breakroom triggers quest checks and a spawn only once
        /// per run.
        /// </summary>
        static readonly HashSet<int> visitedBreakrooms = new HashSet<int>();
        static bool silosIntroDone;
        /// <summary>
        /// Holds instance IDs of barnacles already counted, so the same entity never adds progress
        /// twice.
        /// </summary>
        static readonly HashSet<int> counted = new HashSet<int>();
        static bool grubsGivenThisRun;

        /// <summary>
        /// The method is looked up by name once; TakeFetchItem calls it with ?.Invoke, so a failed
        /// lookup skips the call.
        /// </summary>
        static readonly MethodInfo clearItem =
            AccessTools.Method(typeof(Inventory), "ClearItemFromInventory");

        /// <summary>
        /// The retry loop in Tick only spawns while this is null, and it is filled from the spawned
        /// object's component.
        /// </summary>
        public static DEN_TheFather ActiveFather;

        // ---------------------------------------------------- per-run reset

        static void ResetRun()
        {
            // Called from Tick when a new game manager appears, so every quest and every per-run
            // flag starts fresh.
            Current = Q.None; Meetings = Target = Progress = 0;
            Completed = Failed = false; FetchPrefab = null; BuddyItem = null; lastType = Q.None;
            silosIntroDone = false; grubsGivenThisRun = false;
            counted.Clear(); visitedBreakrooms.Clear(); lastRegion = lastLevel = null;
            spawnAt = -1f;
            runStartTime = Time.time;
        }

        // ---------------------------------------------------- ticking

        public static void Tick()
        {
            // The HUD update runs on every call, before the half-second throttle below.
            HUD.Update();
            if (Time.time < nextTick) return;
            nextTick = Time.time + 0.5f;

            CL_GameManager gMan = CL_GameManager.gMan;
            if (gMan == null || ENT_Player.GetPlayer() == null) return;
            // The first tick of a run sets lastGMan and resets state before any level or region
            // logic runs.
            if (!ReferenceEquals(gMan, lastGMan))
            {
                lastGMan = gMan; ResetRun();
                Plugin.Log.LogInfo("The Father: new run.");
            }

            M_Level level = null;
            // Any exception is swallowed; a null level ends this tick early, so level and region
            // tracking wait until a level resolves.
            try { level = WorldLoader.GetCurrentLevelFromBounds()?.GetLevel(); } catch { }
            if (level == null) return;

            // --- region transitions (Buddy quest: survive entering the next region)
            object region = level.region;
            if (region != null && !ReferenceEquals(region, lastRegion))
            {
                // The first region of a run only seeds lastRegion, so the starting region never
                // counts as a transition for the Buddy quest.
                if (lastRegion != null) OnRegionChanged();
                lastRegion = region;
            }

            // --- Buddy carry check
            if (Current == Q.Buddy && !Completed && !Failed && BuddyLost()) Fail("lost");

            // --- level change
            if (!ReferenceEquals(level, lastLevel))
            {
                // The level-change block runs only when the level object changes identity; staying
                // in one level never re-runs it.
                lastLevel = level;
                string desc = Describe(level);
                // InGrubRegion matches against this lowercased description.
                hereDesc = desc.ToLowerInvariant();
                bool safe = IsBreakroom(level);
                Plugin.Log.LogInfo($"The Father: entered {desc} (breakroom: {safe})");
                int id = level.GetInstanceID();
                // On the first visit to a breakroom, pending quests are resolved first and then a
                // spawn is scheduled 1.5 seconds later.
                if (Plugin.QuestsEnabled.Value && safe && !visitedBreakrooms.Contains(id))
                {
                    visitedBreakrooms.Add(id);
                    OnBreakroomReached();
                    spawnAt = Time.time + 1.5f; spawnTries = 0;
                }
                else if (Plugin.QuestsEnabled.Value && Plugin.SilosIntro.Value && !silosIntroDone
                         && Time.time - runStartTime < 90f && desc.ToLowerInvariant().Contains("silo"))
                {
                    // For example, when a level whose description contains "silo" is entered 40
                    // seconds into a run, a spawn is set for 3 seconds later; this happens once
                    // per run and never after 90 seconds.
                    silosIntroDone = true;
                    spawnAt = Time.time + 3f; spawnTries = 0;
                }
            }

            // --- retry a pending spawn (player might not be placed yet)
            if (spawnAt > 0f && Time.time >= spawnAt)
            {
                // The pending time is cleared before the attempt, so only a failed spawn sets a
                // new one. Tries reach 6 on the sixth failure, so there are at most six attempts
                // spaced 2 seconds apart.
                spawnAt = -1f;
                if (ActiveFather == null)
                {
                    var go = Plugin.SpawnNearPlayer();
                    if (go != null) ActiveFather = go.GetComponent<DEN_TheFather>();
                    else if (++spawnTries < 6) spawnAt = Time.time + 2f;
                }
            }
        }

        /// <summary>
        /// Builds the string used for logging and for hereDesc; a missing region or subregion
        /// becomes an empty name.
        /// </summary>
        private static string Describe(M_Level lvl)
        {
            string r = lvl.region != null ? lvl.region.regionName : "";
            string s = lvl.subRegion != null ? lvl.subRegion.subregionName : "";
            return $"level '{lvl.name}' / '{lvl.levelName}', region '{r}', subregion '{s}'";
        }

        // ---------------------------------------------------- breakroom detection

        public static bool IsBreakroom(M_Level lvl)
        {
            // Tests run from cheapest to costliest: the safe-area flag, then the "saferoom" tag,
            // then the configured comma-separated keywords.
            if (lvl.safeArea) return true;
            if (lvl.HasTag("saferoom")) return true;
            string probe = (lvl.name + " " + lvl.levelName).ToLowerInvariant();
            foreach (string k in Plugin.BreakroomKeywords.Value.Split(','))
            {
                string key = k.Trim().ToLowerInvariant();
                // Keywords are trimmed and lowercased and blank entries are skipped, so a setting
                // of " Break ," matches a level named "breakroom_2".
                if (key.Length > 0 && probe.Contains(key)) return true;
            }
            return false;
        }

        // ---------------------------------------------------- event handlers

        static void OnBreakroomReached()
        {
            // A Barnacles quest is decided at the next breakroom: it completes if Target was
            // reached, and fails otherwise.
            if (Current == Q.Barnacles && !Completed && !Failed)
            {
                if (Progress >= Target) Completed = true;
                else Fail("barnacles");
            }
        }

        /// <summary>
        /// Runs only on a real region change, never on the first region seen in a run.
        /// </summary>
        static void OnRegionChanged()
        {
            // Buddy quest: you got to the next region while still carrying it
            if (Current == Q.Buddy && !Completed && !Failed)
            {
                if (BuddyWithPlayer()) Completed = true;
                else Fail("lost");
            }
        }

        /// <summary>
        /// Does not check Current or Completed; every caller checks the quest state before calling.
        /// </summary>
        static void Fail(string why)
        {
            Failed = true; FailReason = why;
            Plugin.Log.LogInfo("The Father's quest failed: " + why);
        }

        // ---------------------------------------------------- harmony patches

        public static void Patch(Harmony h)
        {
            // Barnacle kills: hooked on GameEntity.Kill(string deathType, DamageInfo info).
            try
            {
                // The exact overload is requested; if it is missing, the exception is logged and
                // only barnacle counting is lost.
                MethodInfo kill = AccessTools.Method(typeof(GameEntity), "Kill", new[] { typeof(string), typeof(Damageable.DamageInfo) });
                h.Patch(kill,
                    prefix: new HarmonyMethod(typeof(Quests), nameof(KillPre)),
                    postfix: new HarmonyMethod(typeof(Quests), nameof(KillPost)));
                Plugin.Log.LogInfo("Barnacle kill counter hooked.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Barnacle hook failed: " + e); }

            // Mother grubs: she takes them by calling base.GrabItem(item) on herself.
            try
            {
                // This hook is separate from the kill hook, so either one can fail without
                // affecting the other.
                MethodInfo m = AccessTools.Method(typeof(DEN_Mother), "GrabItem", new[] { typeof(Item) });
                h.Patch(m, postfix: new HarmonyMethod(typeof(Quests), nameof(MotherGrab)));
                Plugin.Log.LogInfo("Mother grub counter hooked.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mother hook failed: " + e); }
        }

        // track "already dead" state so repeated Kill() calls on a corpse aren't counted twice
        static void KillPre(GameEntity __instance, out bool __state)
        {
            // Harmony passes __state from the prefix to the postfix, so the postfix learns whether
            // the entity was already dead before Kill ran.
            __state = __instance != null && __instance.dead;
        }

        static void KillPost(GameEntity __instance, bool __state)
        {
            try
            {
                // Only an alive-to-dead change during this call counts.
                if (__instance == null || __state || !__instance.dead) return;
                if (!IsBarnacle(__instance)) return;
                int id = __instance.GetInstanceID();
                if (!counted.Add(id)) return;                      // already counted this corpse
                Plugin.Log.LogInfo("Barnacle killed: " + __instance.name);
                // Kills are recorded in counted even with no Barnacles quest active, so a barnacle
                // killed earlier never counts later.
                if (Current == Q.Barnacles && !Completed && !Failed)
                {
                    // For example, with Target 3 the third counted kill sets Completed at once,
                    // without waiting for a breakroom.
                    Progress++;
                    if (Progress >= Target) Completed = true;
                }
            }
            catch { }
        }

        static bool IsBarnacle(GameEntity e)
        {
            // The type check comes first; the name, prefab ID and object type are only searched
            // for "barnacle" as a fallback.
            if (e is DEN_Barnacle || e is DEN_Barnacle_Zombie) return true;
            string probe = (e.name + " " + e.entityPrefabID + " " + e.objectType).ToLowerInvariant();
            return probe.Contains("barnacle");
        }

        // any thrown item that is a grub, fed to the Mother, counts toward the grub quest
        static void MotherGrab(Item item)
        {
            // Harmony binds the item parameter of the patched GrabItem by name; events outside an
            // open Grubs quest are ignored.
            if (Current != Q.Grubs || Completed || Failed || item == null) return;
            if (!IsGrub(item)) return;
            Progress++;
            if (Progress >= Target) Completed = true;
        }

        static bool IsGrub(Item item)
        {
            // A "grub" in the prefab or item name is enough; otherwise the item's drop object must
            // carry a DEN_SlugGrub component, and any exception counts as not a grub.
            string probe = ((item.prefabName ?? "") + " " + (item.itemName ?? "")).ToLowerInvariant();
            if (probe.Contains("grub")) return true;
            try
            {
                Item_Object o = item.GetDropObject(false);
                return o != null && o.GetComponent<DEN_SlugGrub>() != null;
            }
            catch { return false; }
        }

        // ---------------------------------------------------- quest issuing

        static bool InGrubRegion()
        {
            // Matches configured region keywords against hereDesc, which holds the last level Tick
            // described.
            foreach (string k in Plugin.GrubQuestRegions.Value.Split(','))
            {
                string key = k.Trim().ToLowerInvariant();
                if (key.Length > 0 && hereDesc.Contains(key)) return true;
            }
            return false;
        }

        // The first chance to get grubs is the FIRST conversation in the Grub Dungeons.
        static bool GrubsDue => Plugin.QuestGrubs.Value && !grubsGivenThisRun
                                && InGrubRegion() && Gifts.Grub() != null;

        /// <summary>
        /// Builds one conversation. An open quest is first pre-empted for grubs, or resolved, or
        /// reported on; a new quest can then be issued in the same talk.
        /// </summary>
        public static TalkPlan BuildPlan()
        {
            var p = new TalkPlan();
            bool allowNew = true;

            // Reaching grub territory pre-empts whatever else he would give you.
            if (GrubsDue && Current != Q.None && Current != Q.Grubs && !Completed && !Failed
                && !(Current == Q.Fetch && HasFetchItem()))   // a carried fetch item is handed over below
            {
                // For example, an open Barnacles quest meets a first talk in grub territory: this
                // line is added, the quest is cleared, and GiveNewQuest then issues Grubs. A
                // carried fetch item is exempt, so it can still be handed over.
                p.Lines.Add("Forget that other thing. This is more important.");
                Clear();
            }

            if (Current != Q.None)
            {
                // Fetch completes by handing over the item, not by walking up
                if (Current == Q.Fetch && !Completed && TakeFetchItem()) Completed = true;

                // Completed may have been set just above, when TakeFetchItem removed the matching
                // item.
                if (Completed)
                {
                    p.Lines.Add(Pick("You did good, kid.", "Not bad. Not bad at all.", "Knew I could count on ya."));
                    Trinket t = PickTrinket();
                    if (t != null)
                    {
                        // RewardLine is set before the Add, so it is the index of the reward line.
                        p.RewardLine = p.Lines.Count;
                        p.Reward = t;
                        p.Lines.Add("Here. Take this. <b>" + t.title + "</b>.");
                    }
                    // After Clear, allowNew stays true, so the same conversation can hand out the
                    // next quest.
                    Clear();
                }
                else if (Failed)
                {
                    p.Lines.Add(FailReason == "lost" ? "You lost it... didn't you."
                           : FailReason == "barnacles" ? $"Only {Progress} barnacles? You let me down."
                           : "You let me down, kid.");
                    Clear();
                }
                else
                {
                    // With GiveUpAfter set to 3, the third talk with the quest still open drops
                    // it.
                    Meetings++;
                    if (Meetings >= Plugin.GiveUpAfter.Value)
                    {
                        p.Lines.Add("Forget it. I'll find someone else.");
                        Clear();
                    }
                    else
                    {
                        // New quests are blocked only while an unfinished quest keeps going.
                        allowNew = false;
                        p.Lines.Add(Current == Q.Grubs  ? $"The mother's still waitin' on those grubs. {Progress}/{Target}."
                               : Current == Q.Fetch  ? "Still waitin' on that " + FetchName + "."
                               : Current == Q.Buddy  ? "Keep that little one safe. Till the next region."
                               : $"Barnacles. {Progress} of {Target}. Keep at it.");
                    }
                }
            }

            if (allowNew) GiveNewQuest(p);

            // An empty plan can result when no quest is open and the pool is empty; a placeholder
            // line keeps Lines non-empty.
            if (p.Lines.Count == 0) p.Lines.Add("...");
            return p;
        }

        static void Clear()
        {
            // Records the finished type for GiveNewQuest; FailReason, FetchName and
            // grubsGivenThisRun are left untouched.
            lastType = Current;
            Current = Q.None;
            Meetings = Target = Progress = 0;
            Completed = Failed = false;
            FetchPrefab = null;
            BuddyItem = null;
        }

        static void GiveNewQuest(TalkPlan p)
        {
            var pool = new List<Q>();
            // Each quest type enters the pool only when it is enabled in config and any gift it
            // needs is available.
            if (GrubsDue) pool.Add(Q.Grubs);
            if (Plugin.QuestBarnacles.Value) pool.Add(Q.Barnacles);
            if (Plugin.QuestFetch.Value&& Gifts.FetchCandidates().Count > 0) pool.Add(Q.Fetch);
            if (Plugin.QuestBuddy.Value && Gifts.Buddy() != null) pool.Add(Q.Buddy);

            // don't repeat the same thing back to back if there's a choice
            if (pool.Count > 1) pool.Remove(lastType);
            // Removing lastType may drop Grubs from a larger pool, so this puts it back as the
            // only choice whenever it is due.
            if (GrubsDue) { pool.Clear(); pool.Add(Q.Grubs); }     // be explicit about grubs first
            // Example: pool {Barnacles, Fetch} with lastType Fetch leaves {Barnacles}. A
            // single-entry pool is never pruned, so the same type can repeat.
            if (pool.Count == 0) return;   // nothing to give right now - he keeps talking instead

            // Unity's integer Random.Range excludes the upper bound, so every index in the pool
            // can be chosen.
            Current = pool[UnityEngine.Random.Range(0, pool.Count)];
            Progress = Meetings = 0; Completed = Failed = false;

            switch (Current)
            {
                case Q.Grubs:
                    // Marking grubs as given stops GrubsDue for the rest of the run.
                    grubsGivenThisRun = true;
                    // A configured count of 5 becomes 3 and 0 becomes 1; one grub gift is queued
                    // per Target.
                    Target = Mathf.Clamp(Plugin.GrubCount.Value, 1, 3);
                    // GiftLine is the index of the line the grub gifts go with.
                    p.GiftLine = p.Lines.Count; p.Lines.Add(Plugin.Line.Value);
                    for (int i = 0; i < Target; i++) p.Gifts.Add(Gifts.Grub());
                    break;

                case Q.Barnacles:
                    // Clamped to at least 1, so the breakroom check cannot complete a quest with a
                    // zero target.
                    Target = Mathf.Max(1, Plugin.BarnacleTarget.Value);
                    p.Lines.Add($"Kill {Words(Target)} of them barnacles before we meet again.");
                    break;

                case Q.Fetch:
                    var cands = Gifts.FetchCandidates();
                    // Candidates were confirmed non-empty when the pool was built.
                    FetchPrefab = cands[UnityEngine.Random.Range(0, cands.Count)];
                    FetchName = FetchPrefab.itemData.itemName;
                    Target = 1;
                    p.Lines.Add("Bring me a " + FetchName + ". Buy it, find it, I don't care. I'll be waitin'.");
                    break;

                case Q.Buddy:
                    Target = 1; buddyRegion = lastRegion;
                    // The buddy gift is flagged so it can be told apart from the grub gifts.
                    p.GiftLine = p.Lines.Count; p.GiftIsBuddy = true;
                    p.Lines.Add("Keep this little one safe till you reach the next region, will ya?");
                    p.Gifts.Add(Gifts.Buddy());
                    break;
            }
            Plugin.Log.LogInfo($"The Father gave a quest: {Current} (target {Target}{(Current == Q.Fetch ? ", item " + FetchName : "")})");
        }

        /// <summary> Called when his gifts are gone; losing the buddy fails the Buddy quest. </summary>
        public static void OnGiftsLeft(bool buddyLost)
        {
            // Only the Buddy quest reacts to lost gifts; other quests ignore this call.
            if (Current == Q.Buddy && buddyLost) Fail("lost");
        }

        static bool TakeFetchItem()
        {
            try
            {
                // Removes the first inventory item whose prefab name equals the wanted one or
                // whose item name matches it ignoring case. Any exception is logged and counts as
                // not handed over.
                if (FetchPrefab == null || Inventory.instance == null) return false;
                string pn = FetchPrefab.itemData.prefabName;
                var it = Inventory.instance.GetItems(true, true, true)
                    .FirstOrDefault(i => i != null && (i.prefabName == pn || (i.itemName ?? "").ToLowerInvariant() == FetchName.ToLowerInvariant()));
                if (it == null) return false;
                clearItem?.Invoke(Inventory.instance, new object[] { it });
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Taking fetch item failed: " + e.Message); return false; }
        }

        /// <summary> True if the kept fetch item is still on the player. </summary>
        public static bool HasFetchItem()
        {
            try
            {
                if (FetchPrefab == null || Inventory.instance == null) return false;
                string pn = FetchPrefab.itemData.prefabName;
                // Uses the same match as TakeFetchItem but removes nothing; BuildPlan and the HUD
                // call it.
                return Inventory.instance.GetItems(true, true, true)
                    .Any(i => i != null && (i.prefabName == pn || (i.itemName ?? "").ToLowerInvariant() == FetchName.ToLowerInvariant()));
            }
            catch { return false; }
        }

        // ---------------------------------------------------- buddy: did he get there

        static bool BuddyWithPlayer()
        {
            // Counts as with the player if it is in the inventory, or if its drop object is
            // active, not dead and within 20 units of the player.
            if (BuddyItem == null) return false;
            try
            {
                if (Inventory.instance != null && Inventory.instance.GetItems(true, true, true).Contains(BuddyItem)) return true;
                Item_Object o = BuddyItem.GetDropObject(false);
                var player = ENT_Player.GetPlayer();
                if (o == null || player == null) return false;
                var ent = o.GetComponent<GameEntity>();
                if (ent != null && ent.dead) return false;
                return o.gameObject.activeInHierarchy && Vector3.Distance(o.transform.position, player.transform.position) < 20f;
            }
            catch { return false; }
        }

        static bool BuddyLost()
        {
            // A null BuddyItem never counts as lost. It is lost when it is out of the inventory
            // and either has no drop object or its entity is dead; distance is checked only on a
            // region change.
            if (BuddyItem == null) return false;
            try
            {
                if (Inventory.instance != null && Inventory.instance.GetItems(true, true, true).Contains(BuddyItem)) return false;
                Item_Object o = BuddyItem.GetDropObject(false);
                if (o == null) return true;
                var ent = o.GetComponent<GameEntity>();
                return ent != null && ent.dead;
            }
            catch { return false; }
        }

        // ---------------------------------------------------- trinkets

        static Trinket PickTrinket()
        {
            try
            {
                // Prefers the game mode's trinket list and falls back to every loaded Trinket if
                // that list is missing or empty.
                IEnumerable<Trinket> all = null;
                var gm = CL_GameManager.gamemode;
                if (gm != null && gm.availableTrinkets != null && gm.availableTrinkets.trinkets != null)
                    all = gm.availableTrinkets.trinkets;
                if (all == null || !all.Any())
                    all = Resources.FindObjectsOfTypeAll<Trinket>();

                // First tries unlocked, non-binding, released trinkets that grant items, perks or
                // pouches; if none exist, any non-binding released trinket is allowed.
                var list = all.Where(t => t != null && !t.isBinding && !t.comingSoon
                                          && SafeUnlocked(t)
                                          && ((t.itemsToGrant != null && t.itemsToGrant.Count > 0)
                                              || (t.perksToGrant != null && t.perksToGrant.Count > 0)
                                              || t.pouchesToGrant > 0)).ToList();
                if (list.Count == 0)
                    list = all.Where(t => t != null && !t.isBinding && !t.comingSoon).ToList();
                return list.Count > 0 ? list[UnityEngine.Random.Range(0, list.Count)] : null;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Trinket pick failed: " + e.Message); return null; }
        }

        static bool SafeUnlocked(Trinket t)
        {
            // A throwing unlock check counts as unlocked, so it never blocks the pick.
            try { return t.IsUnlocked(); } catch { return true; }
        }

        /// <summary>
        /// BuildPlan only stores the picked trinket in the plan; this is the separate step that
        /// activates it.
        /// </summary>
        public static void GrantReward(Trinket t)
        {
            if (t == null) return;
            try
            {
                t.Activate(1f);
                Plugin.Log.LogInfo("The Father gave trinket: " + t.title);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Trinket activate failed: " + e.Message); }
        }

        /// <summary>
        /// Picks one argument uniformly at random.
        /// </summary>
        static string Pick(params string[] s) => s[UnityEngine.Random.Range(0, s.Length)];

        static string Words(int n)
        {
            string[] w = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve" };
            // 0 to 12 become words and larger numbers stay as digits; Target is at least 1 where
            // this is called.
            return n < w.Length ? w[n] : n.ToString();
        }

        // ---------------------------------------------------- HUD

        public static string HudText()
        {
            // No text is shown while no quest is active.
            if (Current == Q.None) return "";
            string what = Current switch
            {
                Q.Grubs => $"Give the Mother {Target} grubs ({Progress}/{Target})",
                Q.Barnacles => $"Kill barnacles before the next breakroom ({Progress}/{Target})",
                Q.Fetch => "Bring him a " + FetchName + (HasFetchItem() ? " (you have it)" : ""),
                _ => "Keep the Calming Buddy safe until the next region"
            };
            // A done or failed suffix keeps the objective text visible until the next conversation
            // clears the quest.
            if (Completed) what += " - done! Find him in a breakroom";
            else if (Failed) what += " - failed";
            return "THE FATHER: " + what;
        }
    }
}
