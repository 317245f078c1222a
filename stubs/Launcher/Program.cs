// The game stand-in's start: builds the world, starts the mod loader with the game folder (the
// first argument, else the folder of this program), runs frames, and reads the lines a player
// types into the game console from standard input, one command a line. Game time runs one frame
// for each line, and as long as `wait` says.
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;

static class Program
{
    const float FrameTime = 1f / 30f;
    internal static bool quit;

    static void Main(string[] args)
    {
        World.BuildAssets();
        World.LoadScene();
        Chainloader.Start(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
        Wait(1f);
        while (!quit)
        {
            if (!Console.IsInputRedirected) Console.Write("> ");
            var line = Console.ReadLine();
            if (line == null) break;
            CommandConsole.instance.Execute(line);
            // Unity's PlayerLoop in UnityEngine.LowLevel has no RunFrame. In Unity the engine
            // advances frames itself, and a caller does not step them one by one.
            PlayerLoop.RunFrame(FrameTime);
        }
    }

    internal static void Wait(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds / FrameTime); i++) PlayerLoop.RunFrame(FrameTime);
    }
}

/// <summary>What a player does, as console commands.</summary>
static class Actions
{
    const float Reach = 5f;

    static ENT_Player Player { get { return ENT_Player.GetPlayer(); } }
    static Transform Eye { get { return Player.cam.transform; } }

    public static void Register()
    {
        Add("go", "go <level>: go into a level; go alone lists them", a =>
        {
            var level = a.Length == 0 ? null : World.Levels().FirstOrDefault(l => l.name.ToLowerInvariant().Contains(a[0].ToLowerInvariant()));
            if (level != null) Go(level);
            else Log("Levels: " + string.Join(", ", World.Levels().Select(l => l.name)));
        });
        Add("look", "look <yaw> [pitch]: turn your view, in degrees (pitch down is positive), and see what is ahead", a =>
        {
            Player.transform.rotation = Quaternion.Euler(0f, Number(a, 0), 0f);
            Eye.localRotation = Quaternion.Euler(a.Length > 1 ? Number(a, 1) : 0f, 0f, 0f);
            var seen = Resources.FindObjectsOfTypeAll<Renderer>().Where(r => r.gameObject.activeInHierarchy)
                .Select(r => Root(r.transform)).Distinct()
                .Select(t => new { t, d = t.position - Eye.position })
                .Where(x => x.d.magnitude < 40f && Vector3.Dot(x.d.normalized, Eye.forward) > 0.7f)
                .OrderBy(x => x.d.magnitude).Select(x => Frozen(x.t.gameObject) + Name(x.t.gameObject) + " (" + x.d.magnitude.ToString("0.0", CultureInfo.InvariantCulture) + " m)");
            Log(seen.Any() ? "You see: " + string.Join(", ", seen) : "You see nothing in particular.");
        });
        Add("walk", "walk <metres>: walk ahead", a =>
        {
            var p = Player.transform;
            var ahead = Vector3.ProjectOnPlane(p.forward, Vector3.up).normalized;
            p.position = p.position + ahead * Number(a, 0);
            if (Physics.Raycast(p.position + Vector3.up * 2f, Vector3.down, out RaycastHit floor, 10f, ~(1 << World.PlayerLayer), QueryTriggerInteraction.Ignore))
            {
                p.position = floor.point;
            }
            Log("You walk " + a[0] + " m.");
        });
        Add("interact", "use what is under your crosshair", a =>
        {
            if (!Player.Interact()) Log("Nothing to interact with.");
        });
        Add("take", "take the pickups within reach", a =>
        {
            var near = Resources.FindObjectsOfTypeAll<Item_Object>().Where(i => i.gameObject.activeInHierarchy && i.canPickup
                && Vector3.Distance(i.transform.position, Eye.position) <= Reach).ToList();
            foreach (var i in near)
            {
                i.Pickup();
                Log("You take the " + i.itemData.itemName + ".");
            }
            if (near.Count == 0) Log("Nothing within reach.");
        });
        Add("inventory", "list what you carry", a =>
        {
            var items = Inventory.instance.GetItems(true, true, true);
            Log(items.Count > 0 ? "You carry: " + string.Join(", ", items.Select(i => i.itemName)) : "Your inventory is empty.");
            if (Inventory.instance.pouches > 0) Log("Pouches: " + Inventory.instance.pouches);
            if (Player.perks.Count > 0) Log("Perks: " + string.Join(", ", Player.perks.Select(p => p.title)));
        });
        Add("give", "give <item>: put an item into your inventory", a =>
        {
            var prefab = CL_AssetManager.database.itemPrefabs.Select(p => p.GetComponent<Item_Object>()).FirstOrDefault(i => Matches(i.itemData, a));
            if (prefab == null) { Log("No such item."); return; }
            prefab.itemData.GetClone(Inventory.instance, true);
            Log("You now have a " + prefab.itemData.itemName + ".");
        });
        Add("drop", "drop <item>: put an item down in front of you", a => WithItem(a, item =>
        {
            Inventory.instance.DropItem(item, Player.transform.position + Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized * 1.5f);
            Log("You drop the " + item.itemName + ".");
        }));
        Add("throw", "throw <item>: throw an item to the Mother", a => WithItem(a, item =>
        {
            var mother = DEN_Mother.instance;
            if (mother == null || Vector3.Distance(mother.transform.position, Player.transform.position) > 40f) { Log("The Mother isn't here."); return; }
            Inventory.instance.ClearItemFromInventory(item);
            mother.GrabItem(item);
            Log("You throw the " + item.itemName + " to the Mother.");
        }));
        Add("kill", "kill <word>: kill the nearest creature whose name holds the word", a =>
        {
            var target = Resources.FindObjectsOfTypeAll<GameEntity>()
                .Where(e => e.gameObject.activeInHierarchy && !(e is ENT_Player) && a.Length > 0 && Name(e.gameObject).ToLowerInvariant().Contains(a[0].ToLowerInvariant()))
                .OrderBy(e => Vector3.Distance(e.transform.position, Player.transform.position)).FirstOrDefault();
            if (target == null) { Log("Nothing like that here."); return; }
            target.Kill("console", new Damageable.DamageInfo());
            Log("You kill " + Name(target.gameObject) + ".");
        });
        Add("wait", "wait <seconds>: let time pass", a => Program.Wait(Number(a, 0)));
        Add("restart", "start a new run", a =>
        {
            World.Restart();
            Log("A new run begins.");
        });
        Add("screen", "read every text on the screen", a =>
        {
            var texts = Resources.FindObjectsOfTypeAll<TMPro.TMP_Text>()
                .Where(t => t.gameObject.activeInHierarchy && t.GetComponentInParent<Canvas>() != null && t.text.Length > 0)
                .Select(t => Hex(t.color) + " " + t.text)
                .Concat(GUI.labels.Select(l => Hex(l.Value) + " " + l.Key)).ToList();
            Log(texts.Count > 0 ? string.Join("\n", texts) : "Nothing on screen.");
        });
        Add("quit", "leave the game", a => Program.quit = true);
    }

    static void Add(string name, string description, Action<string[]> action)
    {
        CommandConsole.BuildCommand(name, action).Description(description);
    }

    public static void Go(M_Level level)
    {
        Player.transform.position = level.transform.position + new Vector3(0f, 0f, -40f);
        Player.transform.rotation = Quaternion.identity;
        Eye.localRotation = Quaternion.identity;
        Log("You are in " + level.name + ".");
    }

    static void WithItem(string[] a, Action<Item> act)
    {
        var item = Inventory.instance.GetItems(true, true, true).FirstOrDefault(i => Matches(i, a));
        if (item != null) act(item);
        else Log("You have no such item.");
    }

    static bool Matches(Item item, string[] a)
    {
        return a.Length > 0 && item.itemName.ToLowerInvariant().Contains(string.Join(" ", a).ToLowerInvariant());
    }

    static float Number(string[] a, int i) { return float.Parse(a[i], CultureInfo.InvariantCulture); }

    static Transform Root(Transform t) { return t.parent == null ? t : Root(t.parent); }

    static string Name(GameObject go)
    {
        var item = go.GetComponent<Item_Object>();
        return item != null ? item.itemData.itemName : go.name.Replace("(Clone)", "");
    }

    /// <summary>A creature whose own behaviours are paused looks frozen.</summary>
    static string Frozen(GameObject go) { return go.GetComponents<Denizen>().Any(d => !d.enabled) ? "frozen " : ""; }

    static string Hex(Color c)
    {
        return "[#" + string.Concat(new[] { c.r, c.g, c.b }.Select(v => ((int)Math.Round(v * 255f)).ToString("X2"))) + "]";
    }

    static void Log(string message) { CommandConsole.Log(message); }
}
