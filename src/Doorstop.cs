/*
 * Reads and flips the enabled key in the game folder's doorstop_config.ini, so mods can be
 * switched on or off without touching any mod files. FindKey walks the lines once and tracks the
 * latest section header. IsEnabled and SetEnabled both go through it, so they always agree on
 * which line counts. IsEnabled turns every failure into null, while SetEnabled throws when the
 * file or the key is missing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SBGModLauncher
{
    /// <summary>Ключ enabled в doorstop_config.ini загрузчика BepInEx: с ним игра
    /// стартует с модами, без него — без них, ничего не удаляя.</summary>
    static class Doorstop
    {
        /// <summary>
        /// Matches a line that holds only the key, its value and optional whitespace, ignoring
        /// case. A commented line such as "# enabled = true" fails the anchored start. Group 1
        /// captures the value so SetEnabled can splice at its index.
        /// </summary>
        static readonly Regex EnabledKey =
            new Regex(@"^\s*enabled\s*=\s*(true|false)\s*$", RegexOptions.IgnoreCase);

        static string ConfigPath(string gameDir)
        {
            return Path.Combine(gameDir, "doorstop_config.ini");
        }

        // Строка с ключом в секции [General] (в старых версиях [UnityDoorstop]), или -1.
        static int FindKey(string[] lines, out Match match)
        {
            // Stays empty until the first header, so a key above every section is never accepted.
            // Headers are kept trimmed, so only an exact [General] or [UnityDoorstop] matches,
            // case aside. The first matching line wins.
            string section = "";
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[")) section = line;
                match = EnabledKey.Match(lines[i]);
                if (match.Success && (section.Equals("[General]", StringComparison.OrdinalIgnoreCase) ||
                                      section.Equals("[UnityDoorstop]", StringComparison.OrdinalIgnoreCase)))
                    return i;
            }
            match = null;
            return -1;
        }

        public static bool? IsEnabled(string gameDir)
        {
            if (string.IsNullOrEmpty(gameDir)) return null;
            try
            {
                Match m;
                // A missing file or a bad path throws inside the try and ends as null, the same as
                // a file without the key.
                if (FindKey(File.ReadAllLines(ConfigPath(gameDir)), out m) >= 0)
                    return m.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { }
            return null;
        }

        public static void SetEnabled(string gameDir, bool on)
        {
            string path = ConfigPath(gameDir);
            // Unlike IsEnabled this reports problems as exceptions, and it never adds a key to a
            // file that lacks one.
            if (!File.Exists(path)) throw new FileNotFoundException("Нет файла " + path, path);
            string[] lines = File.ReadAllLines(path);
            Match m;
            int i = FindKey(lines, out m);
            if (i < 0) throw new InvalidOperationException("В " + path + " нет ключа enabled");
            var value = m.Groups[1];
            // Only the captured value is replaced and the spacing around it is kept, so "enabled =
            // true" becomes "enabled = false".
            lines[i] = lines[i].Substring(0, value.Index) + (on ? "true" : "false") +
                       lines[i].Substring(value.Index + value.Length);
            File.WriteAllLines(path, lines);
        }
    }
}
