/*
 * Runs the built StartupManager against a startup-tasks.txt written into its install folder, which
 * StartupTask.GetAsync reads and Save rewrites. Each test checks the exit code and the key=value
 * output lines. The tests cover enable and disable persisting across separate processes, enable
 * leaving user and policy states alone, error codes 1 to 3, and code 6 when startup-config.json is
 * missing.
 */
using System.IO;
using Xunit;

namespace Quavono.Tests
{
    public class StartupManagerTests
    {
        static Installed Install(string tasks)
        {
            var manager = new Installed("Quavono.StartupManager");
            File.WriteAllText(Path.Combine(manager.Dir, "startup-tasks.txt"), tasks);
            return manager;
        }

        [Fact]
        public void EnableStatusAndDisableSwitchTheTaskAcrossRuns()
        {
            // Starting from Disabled, enable takes the one change RequestEnableAsync makes and
            // saves Enabled to the file, so the next process's status reads it back.
            using var manager = Install("QuavonoStartup=Disabled\n");

            Assert.Equal((0, "state=enabled\nok=true\n"), manager.Run("StartupManager.dll", "enable"));
            Assert.Equal((0, "state=enabled\nok=true\n"), manager.Run("StartupManager.dll", "status"));
            Assert.Equal((0, "state=disabled\nok=true\n"), manager.Run("StartupManager.dll", "disable"));
            Assert.Equal((0, "state=disabled\nok=true\n"), manager.Run("StartupManager.dll", "status"));
        }

        [Theory]
        [InlineData("DisabledByUser", 4, "state=disabledByUser\nok=false\n")]
        [InlineData("DisabledByPolicy", 5, "state=disabledByPolicy\nok=false\n")]
        [InlineData("EnabledByPolicy", 0, "state=enabledByPolicy\nok=true\n")]
        public void EnableLeavesTheStatesItMayNotChange(string state, int code, string output)
        {
            var tasks = "QuavonoStartup=" + state + "\n";
            using var manager = Install(tasks);

            Assert.Equal((code, output), manager.Run("StartupManager.dll", "enable"));
            // The file must stay byte-for-byte the same: Save runs only from Disabled, so these
            // states never rewrite it.
            Assert.Equal(tasks, File.ReadAllText(Path.Combine(manager.Dir, "startup-tasks.txt")));
        }

        /// <summary>
        /// With only "Other" in the file, GetAsync returns null, giving code 3. "NotAState" makes
        /// Enum.Parse throw inside AsyncOperation, so the status is Error and the code is 1.
        /// </summary>
        [Theory]
        [InlineData("Other=Enabled\n", "status", 3, "error=not-found\nok=false\n")]
        [InlineData("QuavonoStartup=NotAState\n", "enable", 1, "ok=false\n")]
        [InlineData("QuavonoStartup=Disabled\n", "unknown", 2, "")]
        [InlineData("QuavonoStartup=Disabled\n", null, 2, "")]
        public void ReportsErrorsByExitCode(string tasks, string command, int code, string output)
        {
            using var manager = Install(tasks);

            // A missing command gives an empty argument list and, like an unknown one, is expected
            // to exit with code 2 and print nothing.
            var args = command == null ? new string[0] : new[] { command };
            Assert.Equal((code, output), manager.Run("StartupManager.dll", args));
        }

        [Fact]
        public void NoTaskIdIsReportedBeforeTheCommandIsLookedAt()
        {
            using var manager = Install("QuavonoStartup=Disabled\n");
            File.Delete(Path.Combine(manager.Dir, "startup-config.json"));

            // The command is unknown, yet the expected code is 6 rather than 2.
            Assert.Equal((6, "error=no-task-id\nok=false\n"), manager.Run("StartupManager.dll", "unknown"));
        }
    }
}
