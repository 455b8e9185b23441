/*
 * Runs the built StartupHelper in a fresh temporary install to check which arguments it starts the
 * app with for the stored auto-start mode. It also checks that "disabled" starts nothing, which
 * store a packaged install reads first, and that a missing or unusable startup-config.json ends
 * with code 1 and no output. Each test writes config.json before a single run, then reads the
 * app-args.txt that the started app leaves in the install folder.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace Quavono.Tests
{
    public class StartupHelperTests
    {
        /// <summary>
        /// The exact argument strings expected in app-args.txt, compared after Trim.
        /// </summary>
        const string Minimized = "--hidden --autostart --autostart-minimized";
        const string Shown = "--autostart";

        static Installed Install(string installFolder = "app")
        {
            return new Installed("Quavono.StartupHelper", installFolder);
        }

        static void Store(string folder, string mode)
        {
            Directory.CreateDirectory(Path.Combine(folder, "Quavono"));
            File.WriteAllText(Path.Combine(folder, "Quavono", "config.json"), "{\"auto_start_mode\": \"" + mode + "\"}");
        }

        /// <summary>The arguments the stand-in app recorded; the helper does not wait for it.</summary>
        static string Recorded(Installed helper)
        {
            var record = Path.Combine(helper.Dir, "app-args.txt");
            // Polls for up to 100 × 100 ms, about ten seconds, because the app may write its
            // record after the helper has exited. If the file never appears, ReadAllText throws
            // and the test fails.
            for (var i = 0; i < 100 && !File.Exists(record); i++)
                Thread.Sleep(100);
            return File.ReadAllText(record).Trim();
        }

        [Theory]
        [InlineData("minimized", Minimized)]
        [InlineData("shown", Shown)]
        [InlineData(null, Shown)]
        public void LaunchesTheAppForTheStoredMode(string mode, string expected)
        {
            using var helper = Install();
            // With a null mode no config.json exists, so this case expects the shown arguments
            // when nothing is stored.
            if (mode != null)
                Store(helper.ConfigHome, mode);

            Assert.Equal(0, helper.Run("StartupHelper.dll").Code);
            Assert.Equal(expected, Recorded(helper));
        }

        [Fact]
        public void DisabledStartsNothing()
        {
            using var helper = Install();
            Store(helper.ConfigHome, "disabled");

            // Reading the helper's output to its end also waits for any app it started, which
            // inherits that output.
            Assert.Equal((0, ""), helper.Run("StartupHelper.dll"));
            Assert.False(File.Exists(Path.Combine(helper.Dir, "app-args.txt")));
        }

        [Theory]
        [InlineData(true, Shown)]
        [InlineData(false, Minimized)]
        public void PackagedInstallReadsThePackageStoreFirst(bool packageStore, string expected)
        {
            // The package-store folder used below is built from the first and last parts of this
            // install folder's name, dropping the version and the architecture.
            using var helper = Install(Path.Combine("Quavono_1.2.3.4_x64__a1b2c3d4e5f6g", "app"));
            // The config home holds "minimized" in both cases, so the recorded arguments show
            // which store won: "shown" appears only when the package-store file exists.
            Store(helper.ConfigHome, "minimized");
            if (packageStore)
                Store(Path.Combine(helper.DataHome, "Packages", "Quavono_a1b2c3d4e5f6g", "LocalCache", "Roaming"), "shown");

            Assert.Equal(0, helper.Run("StartupHelper.dll").Code);
            Assert.Equal(expected, Recorded(helper));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{\"mainExe\": \"Quavono.exe\"}")]
        [InlineData("{\"mainExe\": \"Missing.exe\", \"appDataFolder\": \"Quavono\"}")]
        public void UnusableSetupExitsWithOne(string config)
        {
            using var helper = Install();
            var path = Path.Combine(helper.Dir, "startup-config.json");
            // Removes the copied startup-config.json. The null case leaves it missing; the others
            // write one without appDataFolder, or one naming an exe that is not in the install.
            File.Delete(path);
            if (config != null)
                File.WriteAllText(path, config);

            Assert.Equal((1, ""), helper.Run("StartupHelper.dll"));
        }
    }
}
