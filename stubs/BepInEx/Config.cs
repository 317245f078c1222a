// Stand-in for BepInEx's config files: each Bind reads the player's value from the .cfg file and
// writes the file back with every setting, its description and its default.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, unlike BepInEx, where it raises SettingChanged and,
        /// by default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<string[]> entries = new List<string[]>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>A value in the file that can't be read as T gives the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (saved.TryGetValue(section + "." + key, out var text))
            {
                try { entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { }
            }
            // Binding the same section and key twice adds a second entry and a second line to the
            // file here, unlike BepInEx, which gives back the entry already bound.
            entries.Add(new[] { section, key, Show(entry.Value), Show(defaultValue), description });
            Save();
            return entry;
        }

        static string Show(object v)
        {
            return v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e[0]))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    sb.Append("## ").Append(e[4]).Append("\n# Default value: ").Append(e[3]).Append('\n');
                    sb.Append(e[1]).Append(" = ").Append(e[2]).Append("\n\n");
                }
            }
            File.WriteAllText(path, sb.ToString());
        }
    }
}
