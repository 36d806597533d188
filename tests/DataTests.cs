/*
 * xUnit tests for the data layer: manifest parsing, the saved local install state and the user
 * settings. Every test that touches disk runs inside a Sandbox, which points the settings home at
 * a fresh temp folder and provides a fresh game folder, so saved files never leak between tests.
 * The settings test also writes server.txt next to the test binaries. It deletes that file in a
 * finally block, because the file changes the default server for every later Load.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SBGModLauncher.Tests
{
    public class DataTests
    {
        [Fact]
        public void ManifestParseReadsEveryField()
        {
            // The second package has no id, and the test expects Parse to drop it. The launcher
            // size exceeds the int range, which checks that it is kept as a long.
            var m = Manifest.Parse(@"{
                ""server"": ""Друзья"", ""updated_at"": ""2026-11-02T10:00:00Z"", ""readme"": ""Привет"",
                ""launcher"": {""version"": ""1.2.0"", ""sha256"": ""ab"", ""url"": ""/blobs/ab"", ""size"": 5000000000},
                ""packages"": [
                    {""id"": ""core"", ""name"": ""Core"", ""description"": ""d"", ""required"": true, ""depends"": [""lib""],
                     ""version"": ""2.0"", ""build"": 7, ""uploaded_at"": ""2026-11-01T09:00:00Z"", ""changelog"": ""c"", ""hash"": ""h"",
                     ""files"": [{""path"": ""BepInEx/a.dll"", ""sha256"": ""ABCDEF"", ""size"": 12, ""keep"": true}],
                     ""history"": [{""build"": 6, ""version"": ""1.9"", ""uploaded_at"": ""2026-10-01T00:00:00Z"", ""changelog"": ""old""}]},
                    {""name"": ""no id""}
                ]}");

            Assert.Equal(new[] { "Друзья", "2026-11-02T10:00:00Z", "Привет" }, new[] { m.ServerName, m.UpdatedAt, m.Readme });
            Assert.Equal(new object[] { "1.2.0", "ab", "/blobs/ab", 5000000000L },
                new object[] { m.Launcher.Version, m.Launcher.Sha256, m.Launcher.Url, m.Launcher.Size });
            var p = Assert.Single(m.Packages);
            // Find is called with a different case than the id, so the lookup is expected to
            // ignore case.
            Assert.Same(p, m.Find("CORE"));
            Assert.Equal(new object[] { "Core", "d", true, "lib", "2.0", 7, "2026-11-01T09:00:00Z", "c", "h" },
                new object[] { p.Name, p.Description, p.Required, p.Depends.Single(), p.Version, p.Build, p.UploadedAt, p.Changelog, p.Hash });
            var f = Assert.Single(p.Files);
            // The hash is given in capitals and expected in lower case, so Parse is expected to
            // normalise it.
            Assert.Equal(new object[] { "BepInEx/a.dll", "abcdef", 12L, true }, new object[] { f.Path, f.Sha256, f.Size, f.Keep });
            var h = Assert.Single(p.History);
            Assert.Equal(new object[] { 6, "1.9", "2026-10-01T00:00:00Z", "old" }, new object[] { h.Build, h.Version, h.UploadedAt, h.Changelog });

            // A manifest without a launcher object, or with an empty one, is expected to give a
            // null Launcher rather than an object of empty fields.
            Assert.Null(Manifest.Parse(@"{""packages"": []}").Launcher);
            Assert.Null(Manifest.Parse(@"{""launcher"": {}}").Launcher);
        }

        [Fact]
        public void LocalStateSavesAndLoadsAndABrokenFileLoadsEmpty()
        {
            using (var box = new Sandbox())
            {
                var state = new LocalState();
                state.Packages["Core"] = new InstalledPackage
                {
                    Id = "Core", Name = "Ядро", Version = "2.0", Build = 7, UploadedAt = "u", InstalledAt = "i", Hash = "h",
                    Files = { "BepInEx/a.dll", "b.dll" },
                };
                state.Save(box.Game);

                // The package is saved under "Core" but read back as "core", so Get is expected to
                // ignore case.
                var p = LocalState.Load(box.Game).Get("core");
                Assert.Equal(new object[] { "Core", "Ядро", "2.0", 7, "u", "i", "h" },
                    new object[] { p.Id, p.Name, p.Version, p.Build, p.UploadedAt, p.InstalledAt, p.Hash });
                Assert.Equal(new[] { "BepInEx/a.dll", "b.dll" }, p.Files);

                // A truncated JSON file must load as an empty state instead of throwing.
                File.WriteAllText(LocalState.PathFor(box.Game), "{\"packages\": [");
                Assert.Empty(LocalState.Load(box.Game).Packages);
            }
        }

        [Fact]
        public void SettingsSaveAndLoadWithServerTxtAsTheDefaultServer()
        {
            using (new Sandbox())
            {
                string serverTxt = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "server.txt");
                try
                {
                    // With no server.txt and no saved settings, Load is expected to fall back to
                    // BuildConfig.DefaultServer.
                    Assert.Equal(BuildConfig.DefaultServer, Settings.Load().Server);
                    // The surrounding spaces and the line break are expected to be trimmed from
                    // server.txt.
                    File.WriteAllText(serverTxt, "  10.0.0.5:8080\r\n");
                    Assert.Equal("10.0.0.5:8080", Settings.Load().Server);

                    var s = new Settings { Server = "http://mods", GamePath = "/games/sbg" };
                    s.Disabled.Add("BetterAim");
                    s.Save();
                    var loaded = Settings.Load();
                    Assert.Equal(new[] { "http://mods", "/games/sbg" }, new[] { loaded.Server, loaded.GamePath });
                    // Disabled ids are expected back in lower case, whatever case they were added
                    // in.
                    Assert.Contains("betteraim", loaded.Disabled);
                }
                finally
                {
                    File.Delete(serverTxt);
                }
            }
        }
    }
}
