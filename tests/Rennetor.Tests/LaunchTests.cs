/*
 * Runs the launcher executable as a separate mono process with one fixed argument line and checks,
 * from its captured standard output, what reached the program it hosts: the AppDomain's friendly
 * name, the untouched argument string and the environment variables derived from those arguments.
 * It then takes the folder printed on the TEMPDIR line and requires it to be gone once the
 * launcher has exited. The expected affinity list depends on the same private hyper-threading
 * query that SetEnvironmentTests uses.
 */
namespace Rennetor.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text.RegularExpressions;
    using Xunit;

    public class LaunchTests
    {
        [Fact]
        public void LaunchHandsArgumentsAndEnvironmentToCsAssemblyAndDeletesItsTempdir()
        {
            string arguments = "-np 4 -numasets 2 -mpmode owner -nvapidebug --launcher.ini my.ini";
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rennetor.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // The variables are removed only from the child's environment, so values inherited
            // from the test runner cannot outrank the ones derived from the arguments.
            foreach (string v in SetEnvironmentTests.Variables)
            {
                start.EnvironmentVariables.Remove(v);
            }
            start.EnvironmentVariables["MONO_IOMAP"] = "all";

            string output;
            using (Process launcher = Process.Start(start))
            {
                // Output is read to the end before waiting, because waiting first can block once
                // the child fills the redirected pipe.
                output = launcher.StandardOutput.ReadToEnd();
                launcher.WaitForExit();
                Assert.Equal(0, launcher.ExitCode);
            }

            // -np 4 with -numasets 2 gives two sets of two threads, and each thread lists every
            // processor of its set: four per set with hyper-threading, two without.
            string set = SetEnvironmentTests.Hardware<bool>("IsHyperThread") ? "{0,1,2,3},{0,1,2,3},{4,5,6,7},{4,5,6,7}" : "{0,1},{0,1},{2,3},{2,3}";
            Assert.StartsWith("NvAPI_Initialize is OK.\n", output);
            Assert.DoesNotContain("libiomp5md.dll not found.", output);
            Assert.Contains("\nFRIENDLY_NAME=AD RENNETOR\n", output);
            Assert.Contains("\nARGS=" + arguments + "\n", output);
            Assert.Contains("\nOMP_NUM_THREADS=4\n", output);
            Assert.Contains("\nKMP_AFFINITY=nowarnings,granularity=fine,proclist=[" + set + "],explicit\n", output);
            Assert.Contains("\nKMP_LIBRARY=turnaround\n", output);
            Assert.Contains("\nLAUNCHER_INI=my.ini\n", output);
            Assert.Contains("\nRENNETOR_MPHCLIENT_MODE=on\n", output);
            string tempDir = Regex.Match(output, "\nTEMPDIR=(.+)\n").Groups[1].Value;
            // Match yields "" when no TEMPDIR line exists, and Directory.Exists("") is false, so
            // without this check the next assertion would pass on missing output.
            Assert.NotEqual("", tempDir);
            Assert.False(Directory.Exists(tempDir));
        }
    }
}
