// Stand-in for the game's world: levels with their bounds, regions and tags, the asset database,
// the UI manager, the console, and the Mother's psychic text.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class M_Region : ScriptableObject
{
    public string regionName = "";
}

public class M_Subregion : ScriptableObject
{
    public string subregionName = "";
}

public class M_Level : MonoBehaviour
{
    public string levelName = "";
    public M_Region region;
    public M_Subregion subRegion;
    public bool safeArea;
    public List<string> tags = new List<string>();
    /// <summary>The level's bounds, centred on its position.</summary>
    public Vector3 size;

    public bool HasTag(string tag) { return tags.Contains(tag); }

    public bool Contains(Vector3 p)
    {
        var d = p - transform.position;
        return Math.Abs(d.x) <= size.x / 2f && Math.Abs(d.y) <= size.y / 2f && Math.Abs(d.z) <= size.z / 2f;
    }
}

public static class WorldLoader
{
    public class LoadedLevel
    {
        readonly M_Level level;
        public LoadedLevel(M_Level level) { this.level = level; }
        public M_Level GetLevel() { return level; }
    }

    /// <summary>The level whose bounds hold the player.</summary>
    public static LoadedLevel GetCurrentLevelFromBounds()
    {
        var player = ENT_Player.GetPlayer();
        if (player == null) return null;
        var level = Resources.FindObjectsOfTypeAll<M_Level>().FirstOrDefault(l => l.gameObject.activeInHierarchy && l.Contains(player.transform.position));
        return level != null ? new LoadedLevel(level) : null;
    }
}

public class AssetDatabase
{
    public List<GameObject> itemPrefabs = new List<GameObject>();
    public List<GameObject> denizenPrefabs = new List<GameObject>();
    public List<GameObject> entityPrefabs = new List<GameObject>();
}

public static class CL_AssetManager
{
    public static AssetDatabase database;

    public static AssetDatabase GetFullCombinedAssetDatabase() { return database; }
}

public class CL_UIManager : MonoBehaviour
{
    public static CL_UIManager instance;
    public Transform customElementLayoutGroup;

    void Awake() { instance = this; }
}

public class CommandConsole : MonoBehaviour
{
    public static CommandConsole instance;
    readonly Dictionary<string, Command> commands = new Dictionary<string, Command>();

    public class Command
    {
        internal Action<string[]> action;
        internal string description = "";

        public Command Description(string text)
        {
            description = text;
            return this;
        }
    }

    void Awake() { instance = this; }

    public static Command BuildCommand(string name, Action<string[]> action)
    {
        return instance.commands[name] = new Command { action = action };
    }

    public static void RemoveCommand(string name) { instance.commands.Remove(name); }

    public static void Log(string message) { Console.WriteLine(message); }

    /// <summary>Runs one typed line: a command and its arguments.</summary>
    public void Execute(string line)
    {
        var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (words[0] == "help")
        {
            foreach (var c in commands.OrderBy(c => c.Key)) Log(c.Key + " - " + c.Value.description);
        }
        else if (commands.TryGetValue(words[0], out var command))
        {
            try { command.action(words.Skip(1).ToArray()); }
            catch (Exception e) { Log("Command failed: " + e.Message); }
        }
        else Log("Unknown command: " + words[0]);
    }
}

public class HUD_CustomElement_PsychicCommunication : MonoBehaviour
{
    public string id = "";
    public GameObject subtitleText;
    /// <summary>The Mother's own colour, which each subtitle starts in.</summary>
    public Color subtitleColor = new Color(0.7f, 0.55f, 1f);
    float hideAt;

    public void Show(float time, float darken) { hideAt = Time.time + time; }

    public void PlaySubtitle(string text)
    {
        var tmp = subtitleText.GetComponent<TMP_Text>();
        tmp.text = text;
        tmp.color = subtitleColor;
    }

    // There is no sound in the stand-in.
    public void PlayAudio(AudioClip clip, float volume) { }

    void Update()
    {
        if (Time.time >= hideAt) subtitleText.GetComponent<TMP_Text>().text = "";
    }
}

public class UT_AudioClipHandler : MonoBehaviour
{
    public List<AudioClip> sounds = new List<AudioClip>();

    public AudioClip GetSound(string id) { return sounds.FirstOrDefault(s => s.name == id); }
}

public class UT_PsychicCommunicator : MonoBehaviour
{
    public HUD_CustomElement_PsychicCommunication psychicCommunicationPrefab;
    public float darken = 0.3f;
    public AudioClip clip;
    public UT_AudioClipHandler clipHandler;
    public string clipHandlerID = "";
}
