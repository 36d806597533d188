/*
 * Loads and saves the launcher's user settings in settings.json: the server address, the game
 * folder and the set of disabled package ids. When the SBGMODLAUNCHER_HOME environment variable is
 * set, it is used as the folder. Otherwise the folder is SBGModLauncher under the roaming
 * application data folder. CacheDir follows the same override but otherwise uses the local
 * application data folder. Read errors in Load are swallowed, and an empty server is filled from
 * server.txt next to the exe, or failing that from BuildConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SBGModLauncher
{
    /// <summary>Настройки лаунчера: сервер, путь к игре и отключённые пакеты.</summary>
    sealed class Settings
    {
        public string         Server   = "";
        public string         GamePath = "";
        public HashSet<string> Disabled =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Переопределение каталога настроек через переменную окружения.</summary>
        private static string Home
        {
            get { return Environment.GetEnvironmentVariable("SBGMODLAUNCHER_HOME"); }
        }

        /// <summary>Где лежат настройки. APPDATA, поэтому при обновлении в
        /// другой каталог выбранные моды и путь к игре сохраняются.</summary>
        public static string AppDataDir
        {
            get
            {
                if (!string.IsNullOrEmpty(Home)) return Home;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SBGModLauncher");
            }
        }

        public static string CacheDir
        {
            get
            {
                // With the override set, settings and cache share one folder.
                if (!string.IsNullOrEmpty(Home)) return Home;
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SBGModLauncher");
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(AppDataDir, "settings.json"); }
        }

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (File.Exists(FilePath))
                {
                    var root = Json.ParseObject(File.ReadAllText(FilePath, Encoding.UTF8));
                    s.Server   = Json.Str(root, "server");
                    s.GamePath = Json.Str(root, "game");
                    foreach (var d in Json.StrList(root, "disabled"))
                        s.Disabled.Add(d);
                }
            }
            catch (Exception) { /* битый файл — стартуем с настройками по умолчанию */ }

            // The default is picked again on each load until a Save writes a server value to the
            // file.
            if (s.Server.Length == 0) s.Server = DefaultServer();
            return s;
        }

        /// <summary>Сервер по умолчанию — из файла server.txt рядом с exe.</summary>
        private static string DefaultServer()
        {
            try
            {
                string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.txt");
                if (File.Exists(f))
                {
                    // Surrounding whitespace and newlines are trimmed, and a blank file falls
                    // through to the built-in default.
                    string v = File.ReadAllText(f).Trim();
                    if (v.Length > 0) return v;
                }
            }
            catch (Exception) { }
            return BuildConfig.DefaultServer;
        }

        public void Save()
        {
            Directory.CreateDirectory(AppDataDir);

            var root = new Dictionary<string, object>
            {
                { "server", Server },
                { "game",   GamePath },
                { "disabled", Disabled.OrderBy(x => x).ToArray() },
            };
            File.WriteAllText(FilePath, Json.Write(root), new UTF8Encoding(false));
        }
    }
}
