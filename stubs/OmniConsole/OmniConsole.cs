// Stand-in for the OmniConsole mod: a registry of things to spawn, built from the game's asset
// database, and the console command `spawn` that lists them or spawns one at the crosshair.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace OmniConsole
{
    public enum Category { Item, Denizen, Entity }

    public class SpawnEntry
    {
        public string displayName, key, source;
        public Category category;
        public GameObject prefab;
    }

    public static class Registry
    {
        public static List<SpawnEntry> All = new List<SpawnEntry>();

        /// <summary>Adds an entry, keyed by its display name ("The Father" becomes "the_father").</summary>
        public static void Add(SpawnEntry entry)
        {
            entry.key = entry.displayName.ToLowerInvariant().Replace(' ', '_');
            All.Add(entry);
        }

        /// <summary>Fills All with the game's denizens and items, in the database's order. Kept from
        /// inlining so other mods' Harmony hooks on it hold.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Build()
        {
            All.Clear();
            var db = CL_AssetManager.GetFullCombinedAssetDatabase();
            foreach (var p in db.denizenPrefabs) Add(new SpawnEntry { displayName = p.name, category = Category.Denizen, source = "Game", prefab = p });
            foreach (var p in db.itemPrefabs) Add(new SpawnEntry { displayName = p.GetComponent<Item_Object>().itemData.itemName, category = Category.Item, source = "Game", prefab = p });
        }
    }

    [BepInPlugin("com.wkmods.omniconsole", "OmniConsole", "1.0.0")]
    public class OmniConsolePlugin : BaseUnityPlugin
    {
        CommandConsole console;

        void Update()
        {
            if (CommandConsole.instance == null || CommandConsole.instance == console) return;
            console = CommandConsole.instance;
            CommandConsole.BuildCommand("spawn", Spawn).Description("List what can be spawned, or spawn <key> at your crosshair  [OmniConsole]");
        }

        static void Spawn(string[] args)
        {
            Registry.Build();
            if (args.Length == 0)
            {
                foreach (var e in Registry.All) CommandConsole.Log(e.category + ": " + e.key + " (" + e.displayName + ", " + e.source + ")");
                return;
            }
            var entry = Registry.All.FirstOrDefault(e => e.key == args[0]);
            if (entry == null)
            {
                CommandConsole.Log("Nothing to spawn called " + args[0] + ".");
                return;
            }
            var cam = Camera.main.transform;
            int mask = ~(1 << ENT_Player.GetPlayer().gameObject.layer);
            var at = Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 100f, mask, QueryTriggerInteraction.Ignore)
                ? hit.point : cam.position + cam.forward * 5f;
            Object.Instantiate(entry.prefab, at, Quaternion.identity).SetActive(true);
            CommandConsole.Log("Spawned " + entry.displayName + ".");
        }
    }
}
