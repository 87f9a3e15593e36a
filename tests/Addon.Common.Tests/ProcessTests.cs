/*
 * Runs a small shell script that exits with code 3 through UtilitiesV1.ExecuteProcessWithExitCode
 * and checks the result, the log and the telemetry. When tracking is on, the start and the exit
 * code go to both telemetry and the log. When it is off, they go only to the log. A program that
 * cannot be started gives an Action failure, and its ProcessStart is still logged.
 */
using System;
using System.IO;
using HostInterfaces.Adapters;
using Xunit;

namespace Addon.Common.Tests
{
    /// <summary>Job 14: running a program through the device-inventory adapter.</summary>
    public class ProcessTests
    {
        /// <summary>
        /// Used only as the runner argument; its constructor values play no part in these tests.
        /// </summary>
        private static readonly DeviceInventoryV1 Runner = new DeviceInventoryV1("none.json", "en", new Version(1, 0));

        /// <summary>
        /// Writes a script whose exit code is 3 and marks it owner-executable. It needs a Unix file
        /// system and /bin/sh.
        /// </summary>
        private static string ExitWith3()
        {
            string path = Path.Combine(Fixtures.NewTempDir(), "exit3.sh");
            File.WriteAllText(path, "#!/bin/sh\nexit 3\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        [Fact]
        public void ExecuteProcessWithExitCode_Tracked_ReportsStartAndExitCode()
        {
            Captured captured = Fixtures.LoadAll();
            string script = ExitWith3();

            // A successful run shows as "ok: " with an empty payload.
            Assert.Equal("ok: ", SettingsAndAttemptsTests.Show(UtilitiesV1.ExecuteProcessWithExitCode(Fixtures.Addon, script, Runner, true)));
            // Telemetry records the script path on ProcessStart and the exit code 3 on
            // ProcessComplete. Carriage returns are stripped so the comparison holds on any
            // platform's newline.
            Assert.Equal("TrackAddonAction TestAddon 7 ProcessStart " + script + " -\nTrackAddonAction TestAddon 7 ProcessComplete 3 -\n",
                captured.Telemetry.ToString().Replace("\r", ""));
            Assert.Equal("INFO TestAddon 7 ProcessStart: " + script + "\nINFO TestAddon 7 ProcessComplete: 3\n", captured.Log.ToString().Replace("\r", ""));
        }

        [Fact]
        public void ExecuteProcessWithExitCode_Untracked_OnlyLogs_AndAProgramThatCannotStartGivesNone()
        {
            Captured captured = Fixtures.LoadAll();
            string script = ExitWith3();
            string missing = Path.Combine(Fixtures.NewTempDir(), "missing.sh");

            Assert.Equal("ok: ", SettingsAndAttemptsTests.Show(UtilitiesV1.ExecuteProcessWithExitCode(Fixtures.Addon, script, Runner, false)));
            // A path that does not exist yields ProcessComplete with "none" as details instead of
            // an exit code.
            Assert.Equal("Action (ProcessComplete, Some \"none\", None)", SettingsAndAttemptsTests.Show(UtilitiesV1.ExecuteProcessWithExitCode(Fixtures.Addon, missing, Runner, false)));
            Assert.Equal("", captured.Telemetry.ToString());
            // The missing script still logs its ProcessStart but no ProcessComplete line, and
            // nothing reaches telemetry in either run.
            Assert.Equal("INFO TestAddon 7 ProcessStart: " + script + "\nINFO TestAddon 7 ProcessComplete: 3\nINFO TestAddon 7 ProcessStart: " + missing + "\n",
                captured.Log.ToString().Replace("\r", ""));
        }
    }
}
