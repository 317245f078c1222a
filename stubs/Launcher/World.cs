// The game stand-in's world: the prefab assets (the asset database and the game mode's trinkets)
// built once, and the scene (levels, the player, the managers, the UI and the console) built at
// the start and again for each new run.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

static class World
{
    public const int PlayerLayer = 8, InteractableLayer = 9;
    static M_Region silos, pipeworks, abyss, nest;
    static M_Subregion grubDungeons;

    public static void BuildAssets()
    {
        // Unity's LayerMask has no writable names table. Layer names come from the project's Tags
        // and Layers settings, and at run time they can only be read, through
        // LayerMask.LayerToName and LayerMask.NameToLayer.
        LayerMask.names[0] = "Default";
        LayerMask.names[2] = "Ignore Raycast";
        LayerMask.names[PlayerLayer] = "Player";
        LayerMask.names[InteractableLayer] = "Interactable";
        // These ScriptableObjects are created with new, as are the trinket list, trinkets, perk
        // and game mode below. Unity expects ScriptableObject.CreateInstance for these and logs a
        // warning when new is used.
        silos = new M_Region { regionName = "silos" };
        pipeworks = new M_Region { regionName = "pipeworks" };
        abyss = new M_Region { regionName = "abyss" };
        nest = new M_Region { regionName = "nest" };
        grubDungeons = new M_Subregion { subregionName = "grub dungeons" };

        var db = CL_AssetManager.database = new AssetDatabase();
        var grub = Prefab("Item_SlugGrub", typeof(Item_Object), typeof(DEN_SlugGrub));
        grub.GetComponent<Renderer>().sharedMaterials = new[]
        {
            new Material(Shader.Find("Standard")) { name = "Grub", mainTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) }
        };
        db.itemPrefabs.Add(grub);
        db.itemPrefabs.Add(Prefab("Item_CalmingBuddy", typeof(Item_Object), typeof(Denizen)));
        foreach (var id in new[] { "Item_Beans", "Item_Piton", "Item_Flare", "Item_Hammer", "Item_Keycard", "Item_FloppyDisk", "Item_Lantern" })
        {
            db.itemPrefabs.Add(Prefab(id, typeof(Item_Object)));
        }
        string[] names = { "Slug Grub", "Calming Buddy", "Canned Beans", "Piton", "Flare", "Hammer", "Key Card", "Floppy Disk", "Lantern" };
        for (int i = 0; i < names.Length; i++)
        {
            db.itemPrefabs[i].GetComponent<Item_Object>().itemData = new Item { itemName = names[i], prefabName = db.itemPrefabs[i].name };
        }

        // The Mother, with the psychic text she shows: a HUD element whose subtitle is a TMP text.
        var hud = new GameObject("PsychicCommunication", typeof(RectTransform));
        // Unity's Resources class has no AddAsset, so this call exists only in this stub. In
        // Unity, a GameObject created at run time with new is a scene object, not an asset.
        Resources.AddAsset(hud);
        var subtitle = new GameObject("Subtitle", typeof(RectTransform));
        subtitle.transform.SetParent(hud.transform, false);
        subtitle.AddComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "Mother" };
        var element = hud.AddComponent<HUD_CustomElement_PsychicCommunication>();
        element.subtitleText = subtitle;
        var mother = Prefab("Mother", typeof(UT_PsychicCommunicator), typeof(UT_AudioClipHandler), typeof(DEN_Mother));
        var comm = mother.GetComponent<UT_PsychicCommunicator>();
        comm.psychicCommunicationPrefab = element;
        comm.clipHandler = mother.GetComponent<UT_AudioClipHandler>();
        comm.clipHandler.sounds.Add(new AudioClip { name = "mother_whisper" });
        comm.clipHandlerID = "mother_whisper";
        mother.GetComponent<DEN_Mother>().psychicCommunicator = comm;
        db.denizenPrefabs.Add(mother);
        db.denizenPrefabs.Add(Prefab("Barnacle", typeof(DEN_Barnacle)));
        db.denizenPrefabs.Add(Prefab("Zombie Barnacle", typeof(DEN_Barnacle_Zombie)));

        var trinkets = new M_TrinketList();
        trinkets.trinkets.Add(new Trinket { title = "Climbing Kit", itemsToGrant = { db.itemPrefabs[3].GetComponent<Item_Object>() } });
        trinkets.trinkets.Add(new Trinket { title = "Iron Grip", perksToGrant = { new Perk { title = "Iron Grip" } } });
        trinkets.trinkets.Add(new Trinket { title = "Spare Pouch", pouchesToGrant = 1 });
        trinkets.trinkets.Add(new Trinket { title = "Binding of Weight", isBinding = true, pouchesToGrant = 1 });
        trinkets.trinkets.Add(new Trinket { title = "Unfinished Charm", comingSoon = true, pouchesToGrant = 1 });
        trinkets.trinkets.Add(new Trinket { title = "Locked Compass", unlocked = false, pouchesToGrant = 1 });
        CL_GameManager.gamemode = new M_Gamemode { availableTrinkets = trinkets };
    }

    /// <summary>A prefab asset with a renderer (what the player can see) and its components.</summary>
    static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        Resources.AddAsset(go);
        go.AddComponent<Renderer>();
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    public static void LoadScene()
    {
        var start = Level(0, "Silos_Start", "Silos Start", silos);
        Box("Elevator Button", start.transform.position + new Vector3(-20f, 1f, -40f), new Vector3(0.3f, 0.3f, 0.3f), InteractableLayer).gameObject.AddComponent<CL_Button>();
        Level(1, "Silos_Storage", "Storage", silos).safeArea = true;
        Level(2, "Pipeworks_Hub", "Hub", pipeworks).tags.Add("saferoom");
        var tunnels = Level(3, "Pipeworks_Tunnels", "Tunnels", pipeworks);
        var db = CL_AssetManager.database;
        for (int i = 0; i < 4; i++)
        {
            var barnacle = UnityEngine.Object.Instantiate(db.denizenPrefabs[i < 3 ? 1 : 2], tunnels.transform.position + new Vector3(35f, 0f, -30f + 15f * i), Quaternion.identity);
            barnacle.name = i < 3 ? "Barnacle_" + (i + 1) : "Barnacle_Zombie";
        }
        Level(4, "Pipeworks_Interlude", "Interlude", pipeworks);
        var vent = Level(5, "Pipeworks_Vent", "Vent", pipeworks);
        vent.safeArea = true;
        // Too low for him to rise in.
        Box("Ceiling", vent.transform.position + new Vector3(0f, 2.7f, 0f), new Vector3(80f, 1f, 120f), 0);
        Level(6, "Abyss_Shaft", "Shaft", abyss).subRegion = grubDungeons;
        var camp = Level(7, "Abyss_Camp", "Camp", abyss);
        camp.subRegion = grubDungeons;
        camp.safeArea = true;
        var nestLevel = Level(8, "Nest_Mother", "Mother's Nest", nest);
        UnityEngine.Object.Instantiate(db.denizenPrefabs[0], nestLevel.transform.position + new Vector3(0f, 0f, -10f), Quaternion.identity).name = "Mother";

        var player = new GameObject("Player") { layer = PlayerLayer };
        var body = player.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.8f, 1.8f, 0.8f);
        var cam = new GameObject("Camera");
        cam.transform.SetParent(player.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var p = player.AddComponent<ENT_Player>();
        p.cam = cam.AddComponent<Camera>();
        p.interactMask = 1 << InteractableLayer;
        player.AddComponent<Inventory>();

        new GameObject("GameManager").AddComponent<CL_GameManager>();
        var ui = new GameObject("UI", typeof(RectTransform), typeof(Canvas));
        var group = new GameObject("CustomElements", typeof(RectTransform));
        group.transform.SetParent(ui.transform, false);
        ui.AddComponent<CL_UIManager>().customElementLayoutGroup = group.transform;
        new GameObject("Console").AddComponent<CommandConsole>();
        Actions.Register();
        Actions.Go(start);
    }

    public static void Restart()
    {
        SceneManager.LoadScene("Game");
        LoadScene();
    }

    /// <summary>Levels stand 200 m apart along x: a floor 80 by 120 m inside bounds 100 by 140.</summary>
    static M_Level Level(int index, string name, string levelName, M_Region region)
    {
        var floor = Box(name, new Vector3(index * 200f, 0f, 0f), new Vector3(80f, 1f, 120f), 0);
        floor.center = new Vector3(0f, -0.5f, 0f);
        var level = floor.gameObject.AddComponent<M_Level>();
        level.levelName = levelName;
        level.region = region;
        level.size = new Vector3(100f, 40f, 140f);
        return level;
    }

    static BoxCollider Box(string name, Vector3 position, Vector3 size, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.position = position;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    public static M_Level[] Levels() { return Resources.FindObjectsOfTypeAll<M_Level>().Where(l => l.gameObject.activeInHierarchy).ToArray(); }
}
