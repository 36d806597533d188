using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace SBGModLauncher
{
    /// <summary>Обновление самого лаунчера: новая версия кладётся на место
    /// запущенного exe, старый exe уходит в .old и удаляется при следующем старте.</summary>
    static class SelfUpdate
    {
        static string ExePath { get { return typeof(SelfUpdate).Assembly.Location; } }

        public static bool IsNewer(string version)
        {
            Version v;
            return Version.TryParse(version ?? "", out v) && Full(v) > Full(Version.Parse(Program.Version));
        }

        // Недостающие части считаются нулями: 1.0.1 и 1.0.1.0 — одна версия.
        static Version Full(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        public static void Install(Syncer syncer, LauncherInfo info, Action<long> onBytes)
        {
            string exe = ExePath;
            string url = new Uri(new Uri(syncer.Server + "/"), info.Url).ToString();
            string fresh = exe + ".new";
            syncer.Download(url, fresh, info.Sha256, onBytes);

            string old = exe + ".old";
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            File.Move(fresh, exe);
            Process.Start(exe);
        }

        public static void CleanupInBackground()
        {
            Task.Run(async () =>
            {
                // Старый процесс может ещё держать файл — пробуем несколько секунд.
                for (int i = 0; i < 20; i++)
                {
                    try
                    {
                        string old = ExePath + ".old";
                        if (File.Exists(old)) File.Delete(old);
                        return;
                    }
                    catch (Exception) { await Task.Delay(500); }
                }
            });
        }
    }
}
