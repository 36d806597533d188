/*
 * Brings a game folder in line with a server manifest. It fetches and caches the manifest, decides
 * which packages are wanted, and downloads missing file contents into a local cache named by
 * SHA-256. It then copies those files into the game and deletes files that no wanted package owns
 * any more. Apply runs the steps in a fixed order: wanted set, file map, hash check, stale files,
 * running-game check, download, install, delete, and finally saving the new LocalState. Callers
 * get text and progress through OnLog and OnProgress, which may stay null, and every game path
 * goes through FullPath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net;

namespace SBGModLauncher
{
    // ---------- синхронизация ----------

    internal class Syncer
    {
        public readonly string Server;        // без завершающего '/'
        public readonly string GameDir;
        public Action<string> OnLog;
        public Action<int, int, string> OnProgress; // done, total, текст
        private readonly string blobDir;

        public Syncer(string server, string gameDir)
        {
            Server = NormalizeServer(server);
            // Made absolute with no trailing separator, so FullPath can append exactly one
            // separator and compare prefixes; an empty input stays empty and Apply rejects it.
            GameDir = string.IsNullOrEmpty(gameDir) ? "" : Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar);
            // Downloaded files are stored here under their SHA-256 hex name, so the same content
            // is fetched only once, even when several packages or several runs need it.
            blobDir = Path.Combine(Settings.CacheDir, "cache");
        }

        public static string NormalizeServer(string s)
        {
            s = (s ?? "").Trim().TrimEnd('/');
            if (s.Length == 0) return s;
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                s = "http://" + s;
            return s;
        }

        /// <summary>
        /// Both wrappers allow unset callbacks, so Syncer works with no listener attached.
        /// </summary>
        private void Log(string msg) { if (OnLog != null) OnLog(msg); }
        private void Progress(int done, int total, string text) { if (OnProgress != null) OnProgress(done, total, text); }

        // --- HTTP ---

        private static string CachedManifestPath { get { return Path.Combine(Settings.CacheDir, "manifest.json"); } }

        /// <summary>
        /// timeoutMs limits connecting and getting the response; ReadWriteTimeout separately allows
        /// 60 seconds per read, and gzip or deflate bodies are decompressed automatically.
        /// </summary>
        private HttpWebRequest Request(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = 60000;
            req.UserAgent = "SBGModLauncher/" + Program.Version;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return req;
        }

        public Manifest FetchManifest()
        {
            // Network errors and parse errors are both rethrown as InvalidOperationException with
            // a user-facing message, and the original is kept as the inner exception.
            if (Server.Length == 0) throw new InvalidOperationException("Не указан адрес сервера");
            string json;
            try
            {
                using (var resp = Request(Server + "/api/manifest", 10000).GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    json = sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                throw new InvalidOperationException("Сервер " + Server + " недоступен: " + ex.Message, ex);
            }
            Manifest m;
            try { m = Manifest.Parse(json); }
            catch (Exception ex) { throw new InvalidOperationException("Сервер вернул непонятный ответ: " + ex.Message, ex); }

            // Кэшируем удачно полученный манифест — для офлайн-запуска.
            try
            {
                Directory.CreateDirectory(Settings.CacheDir);
                File.WriteAllText(CachedManifestPath, json, new UTF8Encoding(false));
            }
            catch (IOException) { /* кэш недоступен — не критично */ }
            catch (UnauthorizedAccessException) { /* нет прав на кэш — тоже не критично */ }
            return m;
        }

        // Последний сохранённый манифест, если сервер сейчас недоступен.
        public static Manifest LoadCachedManifest()
        {
            try
            {
                // Any read or parse failure is swallowed and returned as null, so callers must
                // handle having no manifest at all.
                if (File.Exists(CachedManifestPath))
                    return Manifest.Parse(File.ReadAllText(CachedManifestPath, Encoding.UTF8));
            }
            catch (Exception) { /* испорченный кэш — как будто его нет */ }
            return null;
        }

        // Скачивает в target, проверяя SHA-256. Возвращает байт скачано.
        // onBytes(всего скачано из этого файла) вызывается из этого же потока.
        public long Download(string url, string target, string sha256, Action<long> onBytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // The body goes to target.part and is hashed as it streams. Only a verified file is
            // moved over target, so a failed or mismatched download leaves any existing target
            // untouched. An empty sha256 skips verification.
            string part = target + ".part";
            long total = 0;
            try
            {
                using (var resp = Request(url, 15000).GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var fs = File.Create(part))
                using (var sha = SHA256.Create())
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        sha.TransformBlock(buf, 0, n, null, 0);
                        total += n;
                        // onBytes receives the running total for this file, not the size of the
                        // chunk; Apply adds it to the bytes of earlier files.
                        if (onBytes != null) onBytes(total);
                    }
                    // Finalising with zero extra bytes completes the hash so that sha.Hash can be
                    // read.
                    sha.TransformFinalBlock(buf, 0, 0);
                    string got = Hex(sha.Hash);
                    // The comparison is ordinal and case-sensitive, so the expected hash must be
                    // lowercase hex in the same form Hex produces.
                    if (!string.IsNullOrEmpty(sha256) && got != sha256)
                        throw new InvalidOperationException("Файл повреждён при загрузке (" + Path.GetFileName(url) + ")");
                }
                // File.Move fails if the destination exists, hence the delete first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(part, target);
            }
            catch (WebException ex)
            {
                // Only WebException is wrapped here; file errors and the hash-mismatch exception
                // propagate unchanged.
                throw new InvalidOperationException("Не удалось скачать " + url + ": " + ex.Message, ex);
            }
            finally
            {
                // Cleans up a leftover .part after a failure; after success the file has already
                // been moved, so nothing is deleted.
                if (File.Exists(part)) File.Delete(part);
            }
            return total;
        }

        private static string Hex(byte[] bytes)
        {
            // Two lowercase hex digits per byte, so a 32-byte SHA-256 gives 64 characters.
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static string FileSha256(string path)
        {
            // Uses the same lowercase format as Download, so the result compares directly with
            // manifest hashes.
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(fs));
        }

        // --- пути ---

        // Защита от выхода за пределы папки игры (на случай подмены манифеста).
        private string FullPath(string rel)
        {
            // Manifest paths use '/', which is converted to the platform separator. After
            // GetFullPath resolves any '..', the result must start with GameDir plus a separator.
            // For example, with GameDir C:\Game, "../x.dll" resolves to C:\x.dll and throws.
            // Requiring the separator also rejects a sibling folder such as C:\Game2, and GameDir
            // itself.
            string full = Path.GetFullPath(Path.Combine(GameDir, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(GameDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Недопустимый путь в манифесте: " + rel);
            return full;
        }

        // Запущена ли именно эта копия игры.
        public static bool GameRunning(string gameDir)
        {
            // Matches processes by the game executable's name. With no gameDir, any match counts;
            // otherwise only a process whose main module is in the same folder counts, compared
            // case-insensitively with trailing separators removed. If the module path cannot be
            // read, the process is counted, so Apply refuses to change files rather than risk it.
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("Super Battle Golf.exe")))
            {
                if (string.IsNullOrEmpty(gameDir)) return true;
                try
                {
                    string dir = Path.GetDirectoryName(p.MainModule.FileName);
                    if (string.Equals(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar),
                                      StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception) { return true; /* нет прав смотреть — на всякий случай считаем, что запущена */ }
            }
            return false;
        }

        // --- решение ---

        // Какие пакеты должны быть установлены при данных главных переключателях.
        public static HashSet<string> ComputeWanted(Manifest m, ICollection<string> disabled)
        {
            // Starts with every required package plus every package whose Id is not listed in
            // disabled.
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in m.Packages)
                if (p.Required || !disabled.Contains(p.Id)) wanted.Add(p.Id);

            // Зависимости: пакет без необходимого не ставим.
            bool changed = true;
            // Repeatedly drops optional packages that have a dependency present in the manifest
            // but not wanted, until a pass changes nothing, because dropping one package can break
            // another. For example, if C depends on B, B depends on A, and A is disabled, B is
            // dropped, then C in the same or the next pass. Dependencies missing from the manifest
            // are ignored, and required packages are never dropped.
            while (changed)
            {
                changed = false;
                foreach (var p in m.Packages)
                {
                    if (!wanted.Contains(p.Id) || p.Required) continue;
                    if (p.Depends.Any(d => m.Find(d) != null && !wanted.Contains(d)))
                    {
                        wanted.Remove(p.Id);
                        changed = true;
                    }
                }
            }
            return wanted;
        }

        public static PackageStatus StatusOf(PackageInfo pkg, bool wanted, InstalledPackage installed)
        {
            // Checks run in order: a null pkg means the package is not in the manifest, an
            // unwanted one depends only on whether it is installed, and otherwise the stored hash
            // is compared with the manifest hash.
            if (pkg == null) return PackageStatus.RemovedOnServer;
            if (!wanted)
                return installed == null ? PackageStatus.Disabled : PackageStatus.WillDisable;
            if (installed == null) return PackageStatus.NotInstalled;
            return installed.Hash == pkg.Hash ? PackageStatus.UpToDate : PackageStatus.UpdateAvailable;
        }

        // --- применение ---

        public SyncResult Apply(Manifest m, ICollection<string> disabled)
        {
            // Apply needs an existing game folder; an empty GameDir fails here before any path is
            // resolved.
            if (GameDir.Length == 0 || !Directory.Exists(GameDir))
                throw new InvalidOperationException("Папка игры не найдена: " + GameDir);

            var result = new SyncResult();
            var state = LocalState.Load(GameDir);
            var wanted = ComputeWanted(m, disabled);

            // Файлы, которые должны лежать в игре по решению выше
            var want = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            // When two wanted packages list the same path, the entry from the later package in
            // manifest order wins.
            foreach (var p in m.Packages)
                if (wanted.Contains(p.Id))
                    foreach (var f in p.Files) want[f.Path] = f;

            // Путь файла, совпадающий с папкой другого файла, пропускаем.
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Collects every prefix ending before a '/'; "a/b/c.dll" adds "a" and "a/b". A wanted
            // file whose path equals one of these is dropped, because a path cannot be both a file
            // and a folder.
            foreach (string path in want.Keys)
                for (int i = path.IndexOf('/'); i > 0; i = path.IndexOf('/', i + 1))
                    dirs.Add(path.Substring(0, i));
            // ToList takes a copy first, because want is modified inside the loop.
            foreach (string d in want.Keys.Where(dirs.Contains).ToList())
            {
                Log("Пропускаю " + d + ": это папка, а не файл");
                want.Remove(d);
            }

            // Какие нужные файлы не на месте или изменились
            Progress(0, 1, "Проверка файлов…");
            var toInstall = new List<FileEntry>();
            foreach (var f in want.Values)
            {
                string full = FullPath(f.Path);
                // Since && binds tighter than ||, this reads as: missing, or (not Keep and hash
                // differs). A Keep file that is already present is never overwritten, even if its
                // content changed.
                if (!File.Exists(full) || !f.Keep && FileSha256(full) != f.Sha256)
                    toInstall.Add(f);
            }

            // Файлы, которые принадлежат пакетам, но больше не нужны (выключен или удалён на сервере)
            var stale = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Stale candidates come from the previous local state and from files of unwanted
            // manifest packages, so a disabled package's files are removed even if the state does
            // not list them. Any path still in want is excluded, so a file shared with a wanted
            // package stays.
            foreach (var p in state.Packages.Values)
                foreach (string path in p.Files)
                    if (!want.ContainsKey(path)) stale.Add(path);
            foreach (var p in m.Packages)
            {
                if (wanted.Contains(p.Id)) continue;
                foreach (var f in p.Files)
                    if (!want.ContainsKey(f.Path)) stale.Add(f.Path);
            }
            // FullPath also validates paths read from the old state; a bad one throws here, before
            // any file has been changed.
            var stalePresent = stale.Where(path => File.Exists(FullPath(path))).ToList();

            bool hasWork = toInstall.Count > 0 || stalePresent.Count > 0;
            // The running-game check happens only when there is work to do, so a sync with nothing
            // to change succeeds while the game is open.
            if (hasWork && GameRunning(GameDir))
                throw new InvalidOperationException("Закройте Super Battle Golf — пока игра запущена, файлы модов заняты.");

            // Что нужно скачать
            var toDownload = toInstall.Where(f => !File.Exists(Path.Combine(blobDir, f.Sha256))).ToList();
            long totalBytes = toDownload.Sum(f => f.Size);
            long downloaded = 0;

            for (int i = 0; i < toDownload.Count; i++)
            {
                var f = toDownload[i];
                string name = Path.GetFileName(f.Path);
                Log("Скачиваю " + f.Path + " (" + Fmt.Size(f.Size) + ")");
                long before = downloaded;
                int idx = i;
                // Progress is scaled to 0..1000 of totalBytes, and Math.Max avoids dividing by
                // zero. For example, with files of 500 and 1500 bytes, 300 bytes into the second
                // gives (500+300)*1000/2000 = 400. Download returns the real byte count, which is
                // what result.Bytes reports.
                downloaded += Download(Server + "/blobs/" + f.Sha256, Path.Combine(blobDir, f.Sha256), f.Sha256,
                    got => Progress((int)((before + got) * 1000 / Math.Max(1, totalBytes)), 1000,
                                    "Скачивание " + (idx + 1) + "/" + toDownload.Count + ": " + name));
                result.Downloaded++;
            }
            result.Bytes = downloaded;

            // Установка: сначала во временный файл, потом замена — игра либо видит старый файл, либо новый.
            for (int i = 0; i < toInstall.Count; i++)
            {
                var f = toInstall[i];
                Progress(i, toInstall.Count, "Установка: " + Path.GetFileName(f.Path));
                string target = FullPath(f.Path);
                // Runs for every file, because a blocking file may sit at any level of the path.
                EnsureDirectory(Path.GetDirectoryName(target), state);
                string temp = target + ".sbgnew";
                // The blob is copied, not moved, so the cache keeps it for later reinstalls.
                File.Copy(Path.Combine(blobDir, f.Sha256), temp, true);
                if (File.Exists(target)) File.Delete(target);
                File.Move(temp, target);
                Log("Установлен " + f.Path);
                result.Written++;
            }

            // Deletions happen after all installs, and each one prunes folders inside BepInEx that
            // it leaves empty.
            foreach (string path in stalePresent)
            {
                string full = FullPath(path);
                File.Delete(full);
                Log("Удалён " + path);
                result.Removed++;
                RemoveEmptyDirs(Path.GetDirectoryName(full));
            }

            // Запоминаем установленное
            string now = Fmt.NowIso();
            // The new state lists only wanted packages, so unwanted ones drop out. Files comes
            // from the manifest package, so it includes Keep files and paths that were skipped as
            // folders.
            var saved = new LocalState();
            foreach (var p in m.Packages)
            {
                if (!wanted.Contains(p.Id)) continue;
                var prev = state.Get(p.Id);
                // InstalledAt is kept when the package hash is unchanged and a timestamp exists;
                // otherwise it becomes the current time.
                bool same = prev != null && prev.Hash == p.Hash;
                saved.Packages[p.Id] = new InstalledPackage
                {
                    Id = p.Id, Name = p.Name, Version = p.Version, Build = p.Build, UploadedAt = p.UploadedAt,
                    InstalledAt = same && prev.InstalledAt.Length > 0 ? prev.InstalledAt : now,
                    Hash = p.Hash,
                    Files = p.Files.Select(f => f.Path).ToList(),
                };
            }
            // The state is written only after every file change has succeeded; an exception
            // earlier leaves the previous state file as it was.
            saved.Save(GameDir);
            Progress(1, 1, result.Summary);
            return result;
        }

        // Папка на пути к файлу может оказаться файлом: пустой или принадлежащий
        // нашим пакетам удаляем, иначе сообщаем об ошибке.
        private void EnsureDirectory(string dir, LocalState state)
        {
            // mine holds the full paths of every file recorded in the state loaded at the start of
            // Apply, so a blocking file that came from a package can be removed even if it is not
            // empty.
            var mine = new HashSet<string>(
                state.Packages.Values.SelectMany(p => p.Files).Select(FullPath),
                StringComparer.OrdinalIgnoreCase);
            // Walks from dir upward, stopping before GameDir itself. Any level that is a file is
            // deleted if it is empty or one of ours; otherwise the install stops with an error.
            // The whole folder chain is then created.
            for (string p = dir; p != null && p.Length > GameDir.Length; p = Path.GetDirectoryName(p))
            {
                if (!File.Exists(p)) continue;
                if (new FileInfo(p).Length != 0 && !mine.Contains(p))
                    throw new InvalidOperationException("Не могу создать папку " + p + ": на её месте лежит файл. Удалите или переименуйте его.");
                File.Delete(p);
                Log("Удалён файл, мешавший папке: " + p.Substring(GameDir.Length + 1));
            }
            Directory.CreateDirectory(dir);
        }

        // Чистим опустевшие папки внутри BepInEx, саму BepInEx\plugins не трогаем.
        private void RemoveEmptyDirs(string dir)
        {
            string bepInEx = Path.Combine(GameDir, "BepInEx");
            // Deletes empty folders upward while they lie strictly inside BepInEx, so BepInEx
            // itself is never removed. It stops at the first non-empty folder or at plugins. For
            // example, removing the last file in BepInEx\plugins\Mod\sub deletes sub and then Mod,
            // and stops at plugins.
            while (dir != null && dir.StartsWith(bepInEx + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                   Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                if (string.Equals(dir, Path.Combine(bepInEx, "plugins"), StringComparison.OrdinalIgnoreCase)) return;
                Directory.Delete(dir);
                dir = Path.GetDirectoryName(dir);
            }
        }
    }
}
