/*
 * Runs the built program as a child process and checks its exit code and standard output. No
 * arguments must give exit code 1 with the usage text. A folder that does not exist must give 3
 * with the problem message.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RepairFolderPermissions.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ExitCodeReportsAWrongArgumentCountAndAMissingFolder()
        {
            string output;
            Assert.Equal(1, Run("", out output));
            Assert.Contains("Usage: RepairFolderPermissions.exe <Username> <Path>", output);

            var missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The path is quoted so that a temporary folder whose name contains spaces stays one
            // argument.
            Assert.Equal(3, Run("Everyone \"" + missing + "\"", out output));
            Assert.Contains("It looks like there was a problem changing the permissions", output);
        }

        private static int Run(string arguments, out string output)
        {
            // The test assembly may run from a shadow copy, so the program is taken from the build folder.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RepairFolderPermissions.exe");
            // Outside Windows the executable is started through mono, with the program path as its
            // first argument.
            var startInfo = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo(exe, arguments)
                : new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (var process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit so that the child cannot stall on a
                // full output pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
