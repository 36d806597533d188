/*
 * Parses the server's manifest.json into a Manifest that holds server metadata, optional launcher
 * update info and a list of packages, each with its files and release history. Find then looks a
 * package up by id, ignoring case. Packages with an empty id are dropped. Per-file SHA-256 digests
 * are lower-cased, so hex digests that differ only in letter case compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SBGModLauncher
{
    sealed class PackageInfo
    {
        public string       Id;
        public string       Name;
        public string       Description;
        public bool         Required;
        public List<string> Depends = new List<string>();
        public string       Version;
        public int          Build;
        public string       UploadedAt;
        public string       Changelog;
        public string       Hash;
        public List<FileEntry>    Files   = new List<FileEntry>();
        public List<HistoryEntry> History = new List<HistoryEntry>();
    }

    sealed class LauncherInfo
    {
        public string Version;
        public string Sha256;
        public string Url;
        public long   Size;
    }

    sealed class Manifest
    {
        public string                 ServerName;
        public string                 UpdatedAt;
        public string                 Readme;
        public LauncherInfo           Launcher;
        public List<PackageInfo>      Packages = new List<PackageInfo>();

        public PackageInfo Find(string id)
        {
            // If the manifest lists the same id twice with different case, the first one wins;
            // null is returned when nothing matches.
            return Packages.FirstOrDefault(p =>
                string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Разбирает manifest.json.</summary>
        public static Manifest Parse(string json)
        {
            var root = Json.ParseObject(json);

            var m = new Manifest
            {
                ServerName = Json.Str(root, "server"),
                UpdatedAt  = Json.Str(root, "updated_at"),
                Readme     = Json.Str(root, "readme"),
            };

            var lj = Json.Obj(root, "launcher");
            // Launcher stays null when Json.Obj yields null or an object with no keys, so any code
            // reading it has to check for null first.
            if (lj != null && lj.Count > 0)
            {
                m.Launcher = new LauncherInfo
                {
                    Version = Json.Str(lj, "version"),
                    Sha256  = Json.Str(lj, "sha256"),
                    Url     = Json.Str(lj, "url"),
                    Size    = Json.Long(lj, "size"),
                };
            }

            foreach (object po in Json.Arr(root, "packages"))
            {
                var pj = Json.Obj(po);
                var p = new PackageInfo
                {
                    Id          = Json.Str(pj,  "id"),
                    Name        = Json.Str(pj,  "name"),
                    Description = Json.Str(pj,  "description"),
                    Required    = Json.Bool(pj, "required"),
                    Depends     = Json.StrList(pj, "depends"),
                    Version     = Json.Str(pj,  "version"),
                    Build       = (int)Json.Long(pj, "build"),
                    UploadedAt  = Json.Str(pj,  "uploaded_at"),
                    Changelog   = Json.Str(pj,  "changelog"),
                    Hash        = Json.Str(pj,  "hash"),
                };

                // Files keep the order in which the manifest lists them.
                foreach (object fo in Json.Arr(pj, "files"))
                {
                    var fj = Json.Obj(fo);
                    p.Files.Add(new FileEntry
                    {
                        Path   = Json.Str(fj, "path"),
                        Sha256 = Json.Str(fj, "sha256").ToLowerInvariant(),
                        Size   = Json.Long(fj, "size"),
                        Keep   = Json.Bool(fj, "keep"),
                    });
                }

                foreach (object ho in Json.Arr(pj, "history"))
                {
                    var hj = Json.Obj(ho);
                    p.History.Add(new HistoryEntry
                    {
                        Build      = (int)Json.Long(hj, "build"),
                        Version    = Json.Str(hj, "version"),
                        UploadedAt = Json.Str(hj, "uploaded_at"),
                        Changelog  = Json.Str(hj, "changelog"),
                    });
                }

                // A package without an id is discarded only after its files and history have been
                // parsed.
                if (p.Id.Length > 0) m.Packages.Add(p);
            }
            return m;
        }
    }
}
