/*
 * Locates the game's install folder through the Steam client and starts the game through it.
 * SteamDir reads SteamPath from the current user's registry key and checks that the folder exists.
 * FindGame builds the list of library roots from libraryfolders.vdf and probes each one for the
 * game executable. Launch runs steam.exe with -applaunch and the app id. FindGame returns null on
 * any failure, while Launch throws when Steam cannot be found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SBGModLauncher
{
    /// <summary>Поиск игры в библиотеках Steam и запуск через Steam.</summary>
    static class Steam
    {
        /// <summary>
        /// Passed to steam.exe after -applaunch.
        /// </summary>
        const string AppId = "4069520";

        // Папка Steam из реестра; null, если Steam не установлен.
        static string SteamDir()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    string path = key == null ? null : key.GetValue("SteamPath") as string;
                    // A value that points at a deleted folder counts as no Steam, the same as a
                    // missing key.
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) return path;
                }
            }
            catch (Exception) { }
            return null;
        }

        public static string FindGame()
        {
            string steam = SteamDir();
            if (steam == null) return null;
            try
            {
                // Библиотеки: сама папка Steam и каждая "path" из libraryfolders.vdf.
                var libraries = new List<string> { steam };
                string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                // Takes every quoted value that follows a quoted "path" key. The file doubles its
                // backslashes, so each pair is collapsed back to one.
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]*)\""))
                        libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\"));

                // The Steam folder is checked first, then the libraries in file order, and the
                // first one holding the executable wins. A library listed twice is simply checked
                // twice.
                foreach (string lib in libraries)
                {
                    string dir = Path.Combine(lib, "steamapps", "common", "Super Battle Golf");
                    if (File.Exists(Path.Combine(dir, "Super Battle Golf.exe"))) return dir;
                }
            }
            catch (Exception) { }
            return null;
        }

        public static void Launch()
        {
            string steam = SteamDir();
            string exe = steam == null ? null : Path.Combine(steam, "steam.exe");
            if (exe == null || !File.Exists(exe))
                throw new InvalidOperationException("Steam не найден — установите Steam или запустите игру вручную");
            // Process.Start returns at once; whether the game actually runs is left to Steam.
            Process.Start(exe, "-applaunch " + AppId);
        }
    }
}
