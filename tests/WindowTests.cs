/*
 * End-to-end tests of the main window. Each test saves settings in a Sandbox, usually with a
 * ModServer serving the sample packages. It then opens a Window, which shows MainForm and pumps
 * messages until the form settles, and reads controls through their private field names. The tests
 * cover the startup listing, installing and unticking a mod, the cached manifest when the server
 * is gone, finding the game through Steam and launching it, the Doorstop mods switch and the
 * launcher update banner.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SBGModLauncher.Tests
{
    public class WindowTests
    {
        const string AimDll = "BepInEx/plugins/BetterAim/BetterAim.dll";

        [Fact]
        public void StartWithAServerListsItsPackagesReadmeAndDetails()
        {
            using (var box = new Sandbox())
            using (var server = new ModServer())
            {
                box.SaveSettings(server.Url, box.Game);
                using (var w = new Window())
                {
                    // Rows are expected in manifest order, with required packages marked in the
                    // name column. All three start uninstalled, and the status line counts them.
                    Assert.Equal(new[] { "BepInEx  (обязательный)", "Shared Lib", "Better Aim" }, w.Column("name"));
                    Assert.All(w.Column("status"), s => Assert.Equal("↓ Не установлен", s));
                    Assert.Equal("Нужно обновить модов: 3 — нажмите «Обновить»", w.Status);
                    Assert.StartsWith("Тестовый сервер\nобновлён ", w.Get<Label>("serverInfo").Text);
                    Assert.StartsWith("Пак для игры с друзьями.\n", w.Get<RichTextBox>("readmeBox").Text);

                    // Moving the current cell to the second row is expected to fill the details
                    // box with that package's description and version history.
                    w.Grid.CurrentCell = w.Grid.Rows[1].Cells[1];
                    string details = w.Get<RichTextBox>("details").Text;
                    Assert.StartsWith("Shared Lib\nsharedlib\nОбщий код для модов.\n", details);
                    Assert.Contains("История версий\n  1.1.0  #4  " + Fmt.Date("2026-11-10T12:00:00Z") + "  — Исправлен вылет", details);
                }
                // The log is read after the window has closed, from the sandbox home.
                Assert.Contains("Лаунчер 1.0.1 запущен", File.ReadAllText(Path.Combine(box.Home, "launcher.log")));
            }
        }

        [Fact]
        public void UpdateInstallsAndUntickingAModRemovesIt()
        {
            using (var box = new Sandbox())
            using (var server = new ModServer())
            {
                box.SaveSettings(server.Url, box.Game);
                using (var w = new Window())
                {
                    // Click waits for the form to settle, so the status and the files can be
                    // checked straight after.
                    w.Click("btnUpdate");
                    Assert.StartsWith("Готово — обновлено файлов: 5", w.Status);
                    Assert.All(w.Column("status"), s => Assert.Equal("✓ Актуален", s));
                    Assert.True(File.Exists(box.GameFile(AimDll)));

                    // Unticking the third row's checkbox is expected to start removal without any
                    // button. Until waits for the file to vanish and the form to go idle. The
                    // disabled id is then expected to be saved in lower case.
                    w.Grid.Rows[2].Cells[0].Value = false;
                    Window.Until(() => !File.Exists(box.GameFile(AimDll)) && !w.Busy);
                    Assert.Equal(new[] { "betteraim" }, Settings.Load().Disabled);
                    Assert.Equal(new[] { "✓ Актуален", "✓ Актуален", "Выключен" }, w.Column("status"));
                }
            }
        }

        [Fact]
        public void StartWithTheServerDownShowsTheCachedManifest()
        {
            using (var box = new Sandbox())
            {
                string url;
                using (var server = new ModServer())
                {
                    url = server.Url;
                    // Fetching once while the server runs leaves a cached manifest. The server is
                    // disposed before the window opens, so the window must fall back to the cache
                    // and report the server as unreachable.
                    new Syncer(url, box.Game).FetchManifest();
                }
                box.SaveSettings(url, box.Game);
                using (var w = new Window())
                {
                    Assert.StartsWith("Сервер " + url + " недоступен", w.Status);
                    Assert.Equal(new[] { "BepInEx  (обязательный)", "Shared Lib", "Better Aim" }, w.Column("name"));
                }
            }
        }

        [Fact]
        public void StartFindsTheGameThroughSteamAndPlayStartsSteam()
        {
            using (var box = new Sandbox())
            using (var server = new ModServer())
            using (var steam = new SteamFolder())
            {
                // The game is placed inside the Steam folder itself and the saved game path is
                // empty, so the window must find the game through Steam and save its path.
                string game = SteamFolder.AddGame(steam.Dir);
                box.SaveSettings(server.Url, "");
                using (var w = new Window())
                {
                    Assert.Equal(game, w.Get<TextBox>("gameBox").Text);
                    Assert.Equal(game, Settings.Load().GamePath);

                    w.Click("btnPlay");
                    // The test waits for steam.log to end with a newline so the whole argument
                    // line has been written. Play is also expected to have installed the mods
                    // first.
                    Window.Until(() => File.Exists(steam.Log) && File.ReadAllText(steam.Log).EndsWith("\n"));
                    Assert.Equal("-applaunch 4069520\n", File.ReadAllText(steam.Log));
                    Assert.True(File.Exists(Path.Combine(game, AimDll)));
                }
            }
        }

        [Fact]
        public void ModsSwitchWritesDoorstopConfigAndIsOffWithoutIt()
        {
            using (var box = new Sandbox())
            {
                string ini = box.GameFile("doorstop_config.ini");
                // An empty server is saved so that the window does no network work. Only the value
                // of enabled may change; every other byte of the file must stay the same.
                File.WriteAllText(ini, "[General]\nenabled = true\ntarget_assembly = BepInEx/core/BepInEx.Preloader.dll\n");
                box.SaveSettings("", box.Game);
                using (var w = new Window())
                {
                    var mods = w.Get<CheckBox>("modsEnabled");
                    Assert.True(mods.Enabled);
                    // The file is read right after the change without pumping messages, so the
                    // write is expected to happen during the change itself.
                    mods.Checked = false;
                    Assert.Equal("[General]\nenabled = false\ntarget_assembly = BepInEx/core/BepInEx.Preloader.dll\n", File.ReadAllText(ini));
                    Assert.Equal("Моды выключены", mods.Text);
                    mods.Checked = true;
                    Assert.Contains("\nenabled = true\n", File.ReadAllText(ini));
                    Assert.Equal("Моды включены", mods.Text);
                }
                File.Delete(ini);
                // Without the ini the switch is disabled, which matches IsEnabled returning null.
                using (var w = new Window())
                    Assert.False(w.Get<CheckBox>("modsEnabled").Enabled);
            }
        }

        [Fact]
        public void CheckShowsTheBannerWhenTheServerOffersANewerLauncher()
        {
            using (var box = new Sandbox())
            using (var server = new ModServer())
            {
                File.WriteAllText(Path.Combine(server.Data, "launcher.exe"), "new launcher");
                string conf = Path.Combine(server.Data, "server.json");
                // Substring(1) drops the opening brace of server.json so a launcher entry can be
                // prepended to the existing object.
                File.WriteAllText(conf, "{\"launcher\": {\"version\": \"1.0.10\", \"file\": \"launcher.exe\"}," +
                    File.ReadAllText(conf).Substring(1));
                box.SaveSettings("", box.Game);
                using (var w = new Window())
                {
                    Assert.False(w.Get<Panel>("banner").Visible);
                    // The banner starts hidden because no server is configured. Entering the URL
                    // and pressing Check is expected to show it with both versions.
                    w.Get<TextBox>("serverBox").Text = server.Url;
                    w.Click("btnCheck");
                    Assert.True(w.Get<Panel>("banner").Visible);
                    Assert.Equal("Доступна новая версия лаунчера 1.0.10 (у вас 1.0.1)", w.Get<Label>("bannerLabel").Text);
                }
            }
        }
    }
}
