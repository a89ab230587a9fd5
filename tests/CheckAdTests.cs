/*
 * Runs check_ad.exe as a child process under mono and checks the first output lines and the exit
 * code for each case. Environment variables set the number of failed tests, the exit code and the
 * delay of the dcdiag.exe in stubs. Expected codes follow one pattern: 0 means OK, 1 WARNING, 2
 * CRITICAL and 3 UNKNOWN.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace check_AD.Tests
{
    // Each test starts the built check_ad.exe under mono, with the dcdiag.exe stand-in from stubs/,
    // and reads its output lines and exit code.
    public class CheckAdTests
    {
        /// <summary>
        /// Climbs four directories from the test output folder so that stubs/ and the built src/
        /// output resolve against this root.
        /// </summary>
        static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string stubs = Path.Combine(root, "stubs");

        /// <summary>
        /// The failed, exit and seconds values reach dcdiag.exe only through the environment set
        /// below, and args go to check_ad.exe unchanged.
        /// </summary>
        static (string[] lines, int exitCode) Run(string failed, string exit, string seconds, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono");
            info.ArgumentList.Add(Path.Combine(root, "src/bin/Debug/net48/check_ad.exe"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // Mono path mapping lets the backslash-joined paths used by the tests and the program
            // resolve on Unix.
            info.Environment["MONO_IOMAP"] = "all";
            info.Environment["DCDIAG_FAILED"] = failed;
            info.Environment["DCDIAG_EXIT"] = exit;
            info.Environment["DCDIAG_SECONDS"] = seconds;
            info.RedirectStandardOutput = true;
            Process process = Process.Start(info);
            // Reading all of stdout before WaitForExit keeps a full pipe buffer from blocking the
            // child forever.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Dropping \r makes CRLF output compare equal, and the split keeps a trailing empty
            // element after the last newline.
            return (output.Replace("\r", "").Split('\n'), process.ExitCode);
        }

        [Fact]
        public void HealthyDomainIsOk()
        {
            // The path may be either the folder or the executable itself, and both forms must give
            // the same result.
            foreach (string path in new[] { stubs, stubs + "\\dcdiag.exe" })
            {
                var (lines, exitCode) = Run("", "0", "0", "path=" + path);
                Assert.Equal("OK: DCDiag found no errors - AD health looks fine.", lines[0]);
                Assert.Equal(0, exitCode);
            }
        }

        [Fact]
        public void FailedTestsAreCriticalButSkippedSystemLogIsNot()
        {
            var (lines, exitCode) = Run("Replications Advertising", "0", "0", "path=" + stubs);
            Assert.Equal("CRITICAL: DCDiag found errors, please check your AD!", lines[0]);
            Assert.Equal(2, exitCode);

            (lines, exitCode) = Run("SystemLog", "0", "0", "path=" + stubs);
            Assert.Equal("OK: DCDiag found no errors - AD health looks fine.", lines[0]);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void NonZeroExitWithoutOutputIsWarning()
        {
            var (lines, exitCode) = Run("", "1", "0", "path=" + stubs);
            Assert.Equal("WARNING: DCDiag found no errors - AD health looks fine.", lines[0]);
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void MissingDcdiagIsUnknown()
        {
            var (lines, exitCode) = Run("", "0", "0", "path=" + root);
            // The message shows that the program appends \dcdiag.exe to a folder path.
            Assert.Equal("UNKNOWN: File not found (" + root + "\\dcdiag.exe)", lines[0]);
            Assert.Equal(3, exitCode);
        }

        [Fact]
        public void SlowDcdiagTimesOut()
        {
            Stopwatch watch = Stopwatch.StartNew();
            var (lines, exitCode) = Run("", "0", "10", "path=" + stubs, "timeout=1");
            Assert.Equal("UNKNOWN: Plugin terminated. Timeout achieve (1 sec)", lines[0]);
            Assert.Equal(3, exitCode);
            // Finishing well under the 10-second delay shows the run stopped at the timeout
            // instead of waiting for dcdiag.exe.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8));
        }

        [Fact]
        public void DebugPrintsTimeoutAndFlattenedOutput()
        {
            var (lines, exitCode) = Run("Replications Advertising", "0", "0", "path=" + stubs, "debug");
            Assert.Equal("Timeout: 30", lines[0]);
            // In debug mode, the dcdiag output lines are joined with " - " into a single line.
            Assert.Equal("         ......................... DC1 failed test Replications - "
                + "         ......................... DC1 failed test Advertising - ", lines[1]);
            Assert.Equal("CRITICAL: DCDiag found errors, please check your AD!", lines[2]);
            Assert.Equal(2, exitCode);
        }

        [Fact]
        public void HelpUsageAndVersionPrintTheirTextAndExitUnknown()
        {
            foreach (var (arg, line) in new[] {
                ("help", "check_ad - Version 2.0"),
                ("usage", "check_ad path=<Fullpath>"),
                ("version", "check_ad - Version 2.0") })
            {
                var (lines, exitCode) = Run("", "0", "0", arg);
                Assert.Equal(line, lines[1]);
                Assert.Equal(3, exitCode);
            }
            // Help output must also contain a usage section somewhere.
            Assert.Contains("Usage:", Run("", "0", "0", "help").lines);
        }

        [Fact]
        public void BadArgumentsAreInternalErrors()
        {
            foreach (string arg in new[] { "path", "timeout=abc" })
            {
                // A valid path comes first, so the error comes from the second argument: path has
                // no =, and abc is not a number.
                var (lines, exitCode) = Run("", "0", "0", "path=" + stubs, arg);
                Assert.StartsWith("UNKNOWN: Internal Plugin Error. ", lines[0]);
                Assert.Equal(3, exitCode);
            }
        }
    }
}
