/*
 * Tests of mod syncing, both through the command line and through Syncer directly. Cli swaps the
 * console writers for a buffer, runs the command-line entry point, and returns the exit code
 * together with everything printed. Line picks the single output row for one package id. The
 * server-backed tests run a ModServer over the sample packages inside a Sandbox, so installs land
 * in a fresh game folder. The pure tests build a Manifest in memory and exercise ComputeWanted and
 * StatusOf without any network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SBGModLauncher.Tests
{
    public class SyncTests
    {
        const string AimDll = "BepInEx/plugins/BetterAim/BetterAim.dll";
        const string LibDll = "BepInEx/plugins/SharedLib/SharedLib.dll";

        static int Cli(out string output, params string[] args)
        {
            var writer = new StringWriter();
            TextWriter outWas = Console.Out, errorWas = Console.Error;
            Console.SetOut(writer);
            Console.SetError(writer);
            // The finally restores the real writers even when Run throws, so later tests' output
            // is not captured.
            try { return SBGModLauncher.Cli.Run(args); }
            finally
            {
                Console.SetOut(outWas);
                Console.SetError(errorWas);
                output = writer.ToString();
            }
        }

        static string Line(string output, string id)
        {
            // Single fails the test when the id is missing or printed on several lines. The
            // trailing space stops one id from matching as the prefix of a longer one.
            return output.Split('\n').Single(l => l.StartsWith(id + " "));
        }

        [Fact]
        public void CheckListsEveryPackageWithItsStatus()
        {
            using (var box = new Sandbox())
            using (var server = new ModServer())
            {
                string output;
                // Exit code 0 means success. Nothing is installed yet, so each package shows "-"
                // as the installed version and NotInstalled.
                Assert.Equal(0, Cli(out output, "--check", "--server", server.Url, "--game", box.Game));
                string line = Line(output, "sharedlib");
                Assert.Contains("сервер 1.2.0", line);
                Assert.Contains(Fmt.Date("2026-11-20T18:30:00Z"), line);
                Assert.Contains("установлено -", line);
                Assert.EndsWith("NotInstalled", line.TrimEnd());
                Assert.Contains("bepinex", output);
                Assert.Contains("betteraim", output);
            }
        }

        [Fact]
        public void CheckFailsWithTheServerDownAndOnAnUnknownOption()
        {
            using (var box = new Sandbox())
            {
                string output, url = "http://127.0.0.1:" + ModServer.FreePort();
                // Nothing listens on a port that was just freed, so the server is unreachable and
                // the run must give exit code 1 with the error line.
                Assert.Equal(1, Cli(out output, "--check", "--server", url, "--game", box.Game));
                Assert.Contains("ОШИБКА: Сервер " + url + " недоступен", output);

                // An unknown option gives exit code 2 and the usage text.
                Assert.Equal(2, Cli(out output, "--check", "--verbose"));
                Assert.StartsWith("Использование:", output);
            }
        }

        [Fact]
        public void SyncInstallsRemovesDisabledModsAndDownloadsChangedFiles()
        {
            using (var box = new Sandbox())
            using (var server = new ModServer())
            {
                string output;
                // The first sync installs all three packages, including winhttp.dll at the game
                // root, and records them in the local state.
                Assert.Equal(0, Cli(out output, "--sync", "--server", server.Url, "--game", box.Game));
                Assert.Equal(File.ReadAllText(server.PackageFile("betteraim", AimDll)), File.ReadAllText(box.GameFile(AimDll)));
                Assert.True(File.Exists(box.GameFile("winhttp.dll")));
                Assert.Equal(new[] { "bepinex", "betteraim", "sharedlib" },
                    LocalState.Load(box.Game).Packages.Keys.OrderBy(k => k));

                // Disabling betteraim removes its plugin folder while sharedlib stays installed.
                Assert.Equal(0, Cli(out output, "--sync", "--disable", "betteraim", "--server", server.Url, "--game", box.Game));
                Assert.False(Directory.Exists(box.GameFile("BepInEx/plugins/BetterAim")));
                Assert.True(File.Exists(box.GameFile(LibDll)));
                Assert.EndsWith("Disabled", Line(output, "betteraim").TrimEnd());

                // Changing a file's content on the server is expected to make check report
                // UpdateAvailable, and the next sync to download the new content.
                File.WriteAllText(server.PackageFile("sharedlib", LibDll), "Shared Lib 1.3");
                Cli(out output, "--check", "--disable", "betteraim", "--server", server.Url, "--game", box.Game);
                Assert.EndsWith("UpdateAvailable", Line(output, "sharedlib").TrimEnd());
                Cli(out output, "--sync", "--disable", "betteraim", "--server", server.Url, "--game", box.Game);
                Assert.Equal("Shared Lib 1.3", File.ReadAllText(box.GameFile(LibDll)));
                Assert.EndsWith("UpToDate", Line(output, "sharedlib").TrimEnd());
            }
        }

        static PackageInfo Package(string id, bool required = false, params string[] depends)
        {
            // Every package gets the hash "h", which StatusOf compares with the installed hash.
            return new PackageInfo { Id = id, Required = required, Depends = depends.ToList(), Hash = "h" };
        }

        [Fact]
        public void ComputeWantedDropsDisabledModsAndWhatNeedsThemButKeepsRequiredOnes()
        {
            var m = new Manifest();
            m.Packages.AddRange(new[]
            {
                Package("loader", true), Package("lib"), Package("aim", false, "LIB"), Package("hud", false, "aim"),
                Package("skin", false, "not-on-server"), Package("core", true, "lib"),
            });
            // With lib and loader disabled, the result keeps: loader because it is required; core
            // because it is required, even though it needs lib; and skin because its unknown
            // dependency is ignored. It drops: lib, which is disabled; aim, whose dependency "LIB"
            // matches lib regardless of case; and hud, which needs aim. The expected result is
            // core, loader, skin.
            var wanted = Syncer.ComputeWanted(m, new HashSet<string> { "lib", "loader" });
            Assert.Equal(new[] { "core", "loader", "skin" }, wanted.OrderBy(x => x));
        }

        [Fact]
        public void StatusOfCoversEveryCase()
        {
            var pkg = Package("aim");
            var same = new InstalledPackage { Hash = "h" };
            var other = new InstalledPackage { Hash = "old" };
            // A package missing on the server gives RemovedOnServer. An unwanted package gives
            // Disabled when absent and WillDisable when still installed. A wanted package gives
            // NotInstalled when absent, UpToDate when the hash matches, and UpdateAvailable
            // otherwise.
            Assert.Equal(PackageStatus.RemovedOnServer, Syncer.StatusOf(null, false, same));
            Assert.Equal(PackageStatus.Disabled, Syncer.StatusOf(pkg, false, null));
            Assert.Equal(PackageStatus.WillDisable, Syncer.StatusOf(pkg, false, same));
            Assert.Equal(PackageStatus.NotInstalled, Syncer.StatusOf(pkg, true, null));
            Assert.Equal(PackageStatus.UpToDate, Syncer.StatusOf(pkg, true, same));
            Assert.Equal(PackageStatus.UpdateAvailable, Syncer.StatusOf(pkg, true, other));
        }

        [Fact]
        public void DownloadRefusesAFileWhoseHashDoesNotMatchAndLeavesNothing()
        {
            using (var box = new Sandbox())
            using (var server = new ModServer())
            {
                var syncer = new Syncer(server.Url, box.Game);
                string good = Syncer.FileSha256(server.PackageFile("betteraim", AimDll));
                string target = box.GameFile("x.dll");

                // The blob is fetched by its real hash but checked against a different one, so
                // Download must reject it and leave no file in the game folder.
                var e = Assert.Throws<InvalidOperationException>(() =>
                    syncer.Download(server.Url + "/blobs/" + good, target, new string('0', 64), null));
                Assert.StartsWith("Файл повреждён при загрузке", e.Message);
                Assert.Empty(Directory.GetFiles(box.Game));

                // A blob name the server lacks gives a download error, again with nothing left
                // behind.
                e = Assert.Throws<InvalidOperationException>(() =>
                    syncer.Download(server.Url + "/blobs/" + new string('0', 64), target, null, null));
                Assert.StartsWith("Не удалось скачать", e.Message);
                Assert.Empty(Directory.GetFiles(box.Game));
            }
        }

        [Fact]
        public void ApplyRefusesAPathThatLeavesTheGameFolder()
        {
            using (var box = new Sandbox())
            {
                var m = new Manifest();
                var pkg = Package("evil");
                // A path climbing out of the game folder with ".." must be refused. The expected
                // message is the path error, not a network error.
                pkg.Files.Add(new FileEntry { Path = "../evil.dll", Sha256 = "00" });
                m.Packages.Add(pkg);
                var e = Assert.Throws<InvalidOperationException>(() =>
                    new Syncer("http://127.0.0.1:1", box.Game).Apply(m, new string[0]));
                Assert.Equal("Недопустимый путь в манифесте: ../evil.dll", e.Message);
            }
        }
    }
}
