using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// J146: the launcher run under Mono from a folder that holds it beside the SyleRioX program.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sylerio-launcher", Guid.NewGuid().ToString("N"));

        public LauncherTests()
        {
            CopyFolder(AppContext.BaseDirectory, _folder);
        }

        public void Dispose()
        {
            foreach (Process process in RunningStarts())
            {
                process.Kill(true);
                process.WaitForExit();
            }
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        [Fact]
        public void J146_StartsSyleRioXWithTheUrlThenHandsTheNextUrlToIt()
        {
            Process first = Launch("sylerio://open?page=stats");
            Assert.True(first.WaitForExit(20000));
            Assert.Equal(0, first.ExitCode);
            Process start = null;
            Assert.True(SpinWait.SpinUntil(() => (start = RunningStarts().FirstOrDefault()) != null, 20000));
            Assert.Contains("sylerio://open?page=stats", File.ReadAllText("/proc/" + start.Id + "/cmdline"));
            Assert.False(File.Exists(Path.Combine(_folder, "shared_url.txt")));

            Process second = Launch("sylerio://open?page=billing");
            Assert.True(second.WaitForExit(20000));
            Assert.Equal(0, second.ExitCode);
            Assert.Equal("sylerio://open?page=billing", File.ReadAllText(Path.Combine(_folder, "shared_url.txt")));
            Assert.Single(RunningStarts());
        }

        [Fact]
        public void J146_WithNoArgumentNothingHappens()
        {
            Process launcher = Launch(null);
            Assert.True(launcher.WaitForExit(20000));
            Assert.Equal(0, launcher.ExitCode);
            Thread.Sleep(500);
            Assert.Empty(RunningStarts());
            Assert.False(File.Exists(Path.Combine(_folder, "shared_url.txt")));
        }

        private Process Launch(string url)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "VELVOLIOWinLauncher.exe" + (url != null ? " \"" + url + "\"" : ""))
            {
                WorkingDirectory = _folder,
                UseShellExecute = false,
                // The start, which inherits it, waits at its login prompt while the test runs.
                RedirectStandardInput = true,
            };
            info.Environment["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>
        /// The SyleRioX programs started from this test's folder.
        /// </summary>
        private Process[] RunningStarts()
        {
            return Process.GetProcesses().Where(p =>
            {
                try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").StartsWith(Path.Combine(_folder, "SyleRioX.exe")); }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            }).ToArray();
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(from))
            {
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }
    }
}
