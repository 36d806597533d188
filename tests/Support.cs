/*
 * Shared fixtures for the launcher tests. Sandbox redirects the settings home through an
 * environment variable and owns a temp game folder. ModServer copies the sample data into its own
 * folder and runs the repo's Python server script on a free loopback port. Window shows MainForm
 * and pumps its message loop until the form goes idle, and SteamFolder temporarily repoints the
 * Steam registry value. Each fixture changes process-wide state and undoes it in Dispose, which is
 * why they are used in using blocks and why parallel runs are turned off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Tests share the environment variable, server.txt, the registry and the screen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SBGModLauncher.Tests
{
    /// <summary>A settings folder (SBGMODLAUNCHER_HOME) and a game folder of the test's own.</summary>
    class Sandbox : IDisposable
    {
        /// <summary>
        /// Static, so the repo root is searched once per run, on first use of Sandbox.
        /// </summary>
        public static readonly string Repo = FindRepo();
        /// <summary>
        /// Field initialisers run before the constructor, so both folders exist by the time the
        /// variable is set.
        /// </summary>
        public readonly string Home = NewDir();
        public readonly string Game = NewDir();

        public Sandbox()
        {
            Environment.SetEnvironmentVariable("SBGMODLAUNCHER_HOME", Home);
        }

        public void Dispose()
        {
            // The variable is cleared before the folders are deleted, so it never points at a
            // removed folder.
            Environment.SetEnvironmentVariable("SBGMODLAUNCHER_HOME", null);
            Directory.Delete(Home, true);
            Directory.Delete(Game, true);
        }

        public static string NewDir()
        {
            // A GUID in "N" form, 32 hex digits without dashes, keeps folder names unique across
            // tests and runs.
            string dir = Path.Combine(Path.GetTempPath(), "sbg-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public string GameFile(string rel)
        {
            return Path.Combine(Game, rel);
        }

        public void SaveSettings(string server, string game)
        {
            new Settings { Server = server, GamePath = game }.Save();
        }

        static string FindRepo()
        {
            // Walks up from the test output folder one parent at a time until it finds a folder
            // holding stubs. The trailing slash is trimmed first so that GetDirectoryName climbs a
            // level instead of only dropping the slash.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    /// <summary>The mod server stand-in on a free port, serving its own copy of the sample.</summary>
    sealed class ModServer : IDisposable
    {
        public readonly string Data = Sandbox.NewDir();
        public readonly string Url;
        readonly Process process;

        public ModServer()
        {
            string sample = Path.Combine(Sandbox.Repo, "stubs", "modserver", "sample");
            foreach (string f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the sample folder; the +1 skips the separator
                // that follows it.
                string to = Path.Combine(Data, f.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(Sandbox.Repo, "stubs", "modserver", "server.py")}\" {port} \"{Data}\"")
                { UseShellExecute = false, RedirectStandardError = true });
            // Stderr is redirected and drained into an empty handler, so server output cannot fill
            // the pipe and block the process.
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            // Polls until the port accepts a connection, up to 400 retries 25 ms apart (about 10
            // seconds). After that the last SocketException is rethrown.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { if (i == 400) throw; Thread.Sleep(25); }
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once and only the
            // number is kept.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public string PackageFile(string id, string rel)
        {
            return Path.Combine(Data, "packages", id, rel);
        }

        public void Dispose()
        {
            // The process is killed and awaited before its data folder is deleted, so its open
            // files do not block the delete.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    /// <summary>MainForm shown as Program.Main shows it, pumped until a condition holds.</summary>
    sealed class Window : IDisposable
    {
        public readonly MainForm Form;

        public Window()
        {
            // A WinForms synchronisation context makes work the form posts back run on this thread
            // whenever the test pumps messages with DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new MainForm();
            Form.Show();
            Settle();
        }

        public T Get<T>(string field)
        {
            // Reads a private instance field of MainForm by name through reflection. A misspelled
            // name makes GetField return null, and the call then throws.
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public bool Busy { get { return Get<bool>("busy"); } }
        public string Status { get { return Get<Label>("statusLabel").Text; } }
        public DataGridView Grid { get { return Get<DataGridView>("grid"); } }

        public string[] Column(string name)
        {
            return Grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[name].Value).ToArray();
        }

        /// <summary>Clicks the button and waits until the work it started is done.</summary>
        public void Click(string field)
        {
            Get<Button>(field).PerformClick();
            Settle();
        }

        // Until the window has been idle for a few turns, so that chained checks are done too.
        void Settle()
        {
            int idle = 0;
            // Counts consecutive checks in which the form is not busy and shows a status, and any
            // other check resets the count. The loop ends only after six quiet checks in a row,
            // about 50 ms of sleeps.
            Until(() => (idle = Busy || Status == "" ? 0 : idle + 1) > 5);
        }

        public static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Gives up after 20 seconds with a TimeoutException. After success, one last
                // DoEvents runs the messages that are already queued.
                if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("условие не наступило");
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Application.DoEvents();
        }

        public void Dispose()
        {
            Form.Close();
            Application.DoEvents();
        }
    }

    /// <summary>A Steam folder of the test's own, with stubs/steam/steam.exe, that SteamPath points
    /// at until the test ends.</summary>
    sealed class SteamFolder : IDisposable
    {
        const string Key = @"HKEY_CURRENT_USER\Software\Valve\Steam";
        /// <summary>
        /// Captured when the fixture is created so Dispose can restore it. It is null if SteamPath
        /// was absent, and Point then deletes the value.
        /// </summary>
        readonly object old = Registry.GetValue(Key, "SteamPath", null);
        public readonly string Dir = Sandbox.NewDir();

        public SteamFolder()
        {
            File.Copy(Path.Combine(Sandbox.Repo, "stubs", "steam", "steam.exe"), Path.Combine(Dir, "steam.exe"));
            Point(Dir);
        }

        public string Log { get { return Path.Combine(Dir, "steam.log"); } }

        public static string AddGame(string library)
        {
            string game = Path.Combine(library, "steamapps", "common", "Super Battle Golf");
            Directory.CreateDirectory(game);
            File.WriteAllText(Path.Combine(game, "Super Battle Golf.exe"), "");
            return game;
        }

        public static void Point(string path)
        {
            // Null removes the value instead of writing an empty one, modelling a machine without
            // SteamPath. The key is opened writable so DeleteValue works, and false suppresses the
            // error when the value is already gone.
            if (path != null) Registry.SetValue(Key, "SteamPath", path);
            else using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true))
                if (key != null) key.DeleteValue("SteamPath", false);
        }

        public void Dispose()
        {
            Point((string)old);
        }
    }
}
