/*
 * Tests for the host-facing helpers: finding the game through Steam, reading the Doorstop switch
 * and comparing launcher versions. The Steam test rewrites the current user's SteamPath through
 * SteamFolder, which restores the old value on dispose. It therefore relies on tests not running
 * in parallel.
 */
using System;
using System.IO;
using Xunit;

namespace SBGModLauncher.Tests
{
    public class HostTests
    {
        [Fact]
        public void FindGameLooksInEveryLibraryAndIsNullWithoutSteam()
        {
            using (var steam = new SteamFolder())
            {
                // The new Steam folder has neither libraryfolders.vdf nor the game, so nothing is
                // found yet.
                Assert.Null(Steam.FindGame());
                string library = Sandbox.NewDir();
                // The game sits only in the second library, so finding it proves the vdf paths are
                // read.
                string game = SteamFolder.AddGame(library);
                Directory.CreateDirectory(Path.Combine(steam.Dir, "steamapps"));
                File.WriteAllText(Path.Combine(steam.Dir, "steamapps", "libraryfolders.vdf"),
                    "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + steam.Dir + "\"\n\t}\n" +
                    "\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t\t\"apps\"\n\t\t{\n\t\t}\n\t}\n}\n");
                Assert.Equal(game, Steam.FindGame());

                // A SteamPath pointing at a missing folder and no SteamPath at all must both read
                // as no Steam, and Launch then throws.
                SteamFolder.Point(Path.Combine(steam.Dir, "gone"));
                Assert.Null(Steam.FindGame());
                SteamFolder.Point(null);
                Assert.Null(Steam.FindGame());
                Assert.Throws<InvalidOperationException>(() => Steam.Launch());
            }
        }

        [Fact]
        public void DoorstopReadsBothSectionStylesAndIsNullOtherwise()
        {
            string game = Sandbox.NewDir(), ini = Path.Combine(game, "doorstop_config.ini");
            Assert.Null(Doorstop.IsEnabled(""));
            Assert.Null(Doorstop.IsEnabled(game));
            Assert.Throws<FileNotFoundException>(() => Doorstop.SetEnabled(game, true));

            // The commented line comes first and is skipped, so the uncommented false wins.
            File.WriteAllText(ini, "[UnityDoorstop]\r\n# enabled = true\r\nenabled=false\r\n");
            Assert.False(Doorstop.IsEnabled(game));
            File.WriteAllText(ini, "[General]\nenabled = TRUE\n");
            Assert.True(Doorstop.IsEnabled(game));
            // The key sits only under [UnityMono], which is not an accepted section, so the result
            // is null.
            File.WriteAllText(ini, "[General]\ntarget_assembly = x.dll\n[UnityMono]\nenabled = true\n");
            Assert.Null(Doorstop.IsEnabled(game));
        }

        [Fact]
        public void IsNewerComparesVersionsPartByPart()
        {
            // Versions must compare as numbers part by part, since as text 1.0.10 sorts before
            // 1.0.2. Appending ".0" to the current version must not count as newer, and empty or
            // non-numeric text is never newer.
            Assert.True(SelfUpdate.IsNewer("1.0.10"));
            Assert.False(SelfUpdate.IsNewer(Program.Version + ".0"));
            Assert.False(SelfUpdate.IsNewer("0.9.12"));
            Assert.False(SelfUpdate.IsNewer(""));
            Assert.False(SelfUpdate.IsNewer("новая"));
        }
    }
}
