/*
 * Entry point: adds TLS 1.2 to the already enabled protocols and starts self-update cleanup in the
 * background. It then runs console mode if the first argument starts with "--", and otherwise
 * opens the main window. Cli reads the flags and fills a missing server or game path from the
 * saved settings or from a Steam lookup. It then fetches the manifest through Syncer, applies it
 * if asked, and prints one status line per server package against the local install record. The
 * exit code is 0 on success, 1 when an exception is raised during the work, and 2 for bad
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

namespace SBGModLauncher
{
    static class Program
    {
        public const string Version = "1.0.1";

        [STAThread]
        static int Main(string[] args)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            SelfUpdate.CleanupInBackground();

            // Аргументы с "--" — консольный режим для проверки без окна.
            if (args.Length > 0 && args[0].StartsWith("--"))
                return Cli.Run(args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }

    /// <summary>Неинтерактивный режим: проверка и синхронизация из командной
    /// строки. Он же нужен для отладки без UI.</summary>
    static class Cli
    {
        /// <summary>
        /// Called with -1 it attaches to the console of the parent process, so output reaches the
        /// terminal that started the exe.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        public static int Run(string[] args)
        {
            // Приложение собрано под GUI, консоль появляется не сама.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) AttachConsole(-1);

            bool sync = false;
            string server = null, game = null, disable = null;

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // "--check" is accepted but changes nothing, because a run without "--sync"
                    // only reports; any unknown argument prints the usage line and returns 2.
                    case "--check": break;
                    case "--sync":  sync = true; break;
                    // A value flag given as the last argument, with no value, gets the usage line.
                    case "--server":  if (i + 1 < args.Length) { server  = args[++i]; break; } goto default;
                    case "--game":    if (i + 1 < args.Length) { game    = args[++i]; break; } goto default;
                    case "--disable": if (i + 1 < args.Length) { disable = args[++i]; break; } goto default;
                    default:
                        Console.Error.WriteLine(
                            "Использование: SBGModLauncher.exe --check|--sync [--server URL] [--game DIR] [--disable id1,id2]");
                        return 2;
                }
            }

            var cfg = Settings.Load();
            // Command-line values take precedence; an empty saved game path falls back to
            // Steam.FindGame.
            server = server ?? cfg.Server;
            game   = game   ?? (cfg.GamePath.Length > 0 ? cfg.GamePath : Steam.FindGame());

            // "--disable" replaces the saved disabled set instead of adding to it; for example
            // "a,,B" yields {a, B}, compared ignoring case.
            ICollection<string> disabled =
                disable != null
                    ? new HashSet<string>(
                          disable.Split(new[] { ',' },
                              StringSplitOptions.RemoveEmptyEntries),
                          StringComparer.OrdinalIgnoreCase)
                    : cfg.Disabled;

            try
            {
                var syncer = new Syncer(server, game);
                syncer.OnLog = Console.WriteLine;

                Console.WriteLine("Сервер: " + syncer.Server);
                Console.WriteLine("Игра:   " + syncer.GameDir);

                Manifest m = syncer.FetchManifest();
                if (sync)
                {
                    SyncResult r = syncer.Apply(m, disabled);
                    Console.WriteLine(r.Summary);
                }

                // The local state is read after Apply, so with "--sync" the report shows what the
                // sync just installed.
                var local = LocalState.Load(syncer.GameDir);
                var wanted = Syncer.ComputeWanted(m, disabled);
                foreach (var p in m.Packages)
                {
                    var lp = local.Get(p.Id);
                    Console.WriteLine("{0,-24} сервер {1,-10} {2}  установлено {3,-10} {4}",
                        p.Id, p.Version, Fmt.Date(p.UploadedAt),
                        lp != null ? lp.Version : "-",
                        Syncer.StatusOf(p, wanted.Contains(p.Id), lp));
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ОШИБКА: " + e.Message);
                return 1;
            }
        }
    }
}
