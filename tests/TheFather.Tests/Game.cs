using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TheFather.Tests
{
    /// <summary>
    /// Starts the game stand-in with the plug-ins in a game folder of its own, in its own process, so no
    /// static state or Harmony hook leaks between tests, and types console lines into it.
    /// </summary>
    public class Game
    {
        static readonly string Install = Path.Combine(AppContext.BaseDirectory, "game");

        public string Log { get; private set; }
        public string Dir { get; }

        /// <param name="config">the player's edits to the plug-in's config file, lines separated by ';'</param>
        /// <param name="leaveOut">plug-in files not installed</param>
        public Game(string config, params string[] leaveOut)
        {
            Dir = Directory.CreateTempSubdirectory("thefather").FullName;
            var plugins = Path.Combine(Install, "BepInEx", "plugins");
            foreach (var file in Directory.GetFiles(plugins, "*", SearchOption.AllDirectories).Where(f => !leaveOut.Contains(Path.GetFileName(f))))
            {
                var to = Path.Combine(Dir, "BepInEx", "plugins", Path.GetRelativePath(plugins, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.WriteAllText(Config, config.Replace(";", "\n"));
        }

        /// <summary>Starts the game, types the console lines (separated by ';') and quits.</summary>
        public Game Play(string lines)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(Install, "Launcher.dll"));
            start.ArgumentList.Add(Dir);
            using var game = Process.Start(start);
            game.StandardInput.Write(lines.Replace(";", "\n") + "\nquit\n");
            game.StandardInput.Close();
            Log = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            return this;
        }

        public string Config => Path.Combine(Dir, "BepInEx", "config", "com.wkmods.thefather.cfg");

        public int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

        /// <summary>A config whose quest pool holds the named quests only; he doesn't rise at the Silos start.</summary>
        public static string Pool(params string[] quests)
        {
            return "[Quests];AppearAtSilosStart = false;" + string.Concat(new[] { "GrubQuest", "BarnacleQuest", "FetchQuest", "BuddyQuest" }
                .Select(q => q + " = " + (quests.Contains(q) ? "true" : "false") + ";"));
        }

        /// <summary>Into a breakroom where he rises, talk to him, and read his first line.</summary>
        public static string Meet(string level) => "go " + level + ";wait 5;interact;wait 1;screen";
    }
}
