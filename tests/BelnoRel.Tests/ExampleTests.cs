/*
 * Runs the built ReadMeter example as a separate mono process against a stub DLMS meter server on
 * TCP port 4063, and checks the example's whole standard output and its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using BelnoRel.Stubs.Meter;
using Xunit;

namespace BelnoRel.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void ReadMeterPrintsClockAndEnergy()
        {
            // Goes up five directories from the test output folder to the repository root, then
            // into the example's Debug net48 output.
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../../examples/ReadMeter/bin/Debug/net48/ReadMeter.exe"));
            using (new RSMeterServer("dlms", 4063))
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // stall the child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal("clock  2026-12-13 08:00:00\nenergy 123456\n", output);
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
