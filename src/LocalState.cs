/*
 * Keeps, per game folder, a record of which packages were installed and which files each one
 * wrote. Load reads the JSON file under BepInEx into a dictionary keyed by package id. It returns
 * an empty state when the game folder is empty, the file is missing, or reading or parsing fails.
 * Save writes the same shape back, ordered by id, through a temporary file that then replaces the
 * old one. Get is the lookup the console report uses to show the installed version next to the
 * server one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SBGModLauncher
{
    /// <summary>Что установлено: запись на каждый пакет + список установленных файлов.
    /// Храним отдельно, чтобы при удалении пакета или файла на сервере
    /// launcher знал, что удалять уже на стороне клиента.</summary>
    sealed class InstalledPackage
    {
        public string       Id;
        public string       Name;
        public string       Version;
        public int          Build;
        public string       UploadedAt;
        public string       InstalledAt;
        public string       Hash;
        public List<string> Files = new List<string>();
    }

    sealed class LocalState
    {
        /// <summary>
        /// Ids compare ignoring case, so "Foo" and "foo" share one entry, and on load a later
        /// duplicate overwrites an earlier one.
        /// </summary>
        public Dictionary<string, InstalledPackage> Packages =
            new Dictionary<string, InstalledPackage>(StringComparer.OrdinalIgnoreCase);

        public static string PathFor(string gameDir)
        {
            return Path.Combine(gameDir, "BepInEx", "sbgmods-launcher.json");
        }

        public InstalledPackage Get(string id)
        {
            InstalledPackage p;
            // Returns null instead of throwing when the id has no record.
            return Packages.TryGetValue(id, out p) ? p : null;
        }

        public static LocalState Load(string gameDir)
        {
            var s = new LocalState();
            if (string.IsNullOrEmpty(gameDir)) return s;
            string path = PathFor(gameDir);
            if (!File.Exists(path)) return s;

            try
            {
                var root = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                foreach (object po in Json.Arr(root, "packages"))
                {
                    var pj = Json.Obj(po);
                    var p = new InstalledPackage
                    {
                        Id          = Json.Str(pj, "id"),
                        Name        = Json.Str(pj, "name"),
                        Version     = Json.Str(pj, "version"),
                        Build       = (int)Json.Long(pj, "build"),
                        UploadedAt  = Json.Str(pj, "uploaded_at"),
                        InstalledAt = Json.Str(pj, "installed_at"),
                        Hash        = Json.Str(pj, "hash"),
                        Files       = Json.StrList(pj, "files"),
                    };
                    // Records with an empty id are skipped.
                    if (p.Id.Length > 0) s.Packages[p.Id] = p;
                }
            }
            catch (Exception)
            {
                // Битый файл состояния — считаем, что установленного ничего
                // нет: следующая синхронизация восстановит всё по хэшам.
            }
            return s;
        }

        public void Save(string gameDir)
        {
            var list = new List<object>();
            // Ordering by id keeps the saved layout the same from one save to the next when
            // nothing changed.
            foreach (var p in Packages.Values.OrderBy(x => x.Id))
            {
                list.Add(new Dictionary<string, object>
                {
                    { "id",            p.Id },
                    { "name",          p.Name },
                    { "version",      p.Version },
                    { "build",        p.Build },
                    { "uploaded_at",  p.UploadedAt },
                    { "installed_at", p.InstalledAt },
                    { "hash",         p.Hash },
                    { "files",        p.Files.ToArray() },
                });
            }

            var root = new Dictionary<string, object> { { "packages", list } };
            string path = PathFor(gameDir);
            // Creates the BepInEx folder if it is absent, so the first save into a fresh game
            // folder does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // Пишем во временный файл и переименовываем — чтобы при сбое
            // не осталось полу-записанного состояния.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Json.Write(root), new UTF8Encoding(false));
            // File.Move does not overwrite an existing target, so the old file is deleted first;
            // between the delete and the move only the .tmp copy holds the state.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
}
