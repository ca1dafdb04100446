/*
 * Runs the launcher under Mono from a temporary copy of the test output folder, then uses /proc to
 * check which SyleRioX processes it leaves running. The constructor copies the folder and points
 * the copied config at a fresh in-process server. Each test launches the launcher with or without
 * a URL and asserts on its exit code, the running SyleRioX process and shared_url.txt. Dispose
 * kills the processes that RunningStarts reports, deletes the copy and stops the server.
 * RunningStarts counts only processes whose command line begins with this copy's SyleRioX.exe
 * path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SyleRioServer;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// J146: the launcher run under Mono from a folder that holds it beside the SyleRioX program.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// A new Guid in "N" form gives every test instance its own folder, so files from other
        /// runs never mix with this one.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sylerio-launcher", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Port 0 lets the system pick a free port; the constructor reads the bound address back
        /// through Url.
        /// </summary>
        private readonly ServerHost _server = ServerHost.Start("http://127.0.0.1:0");

        /// <summary>
        /// The program folder copied, its config pointed at this test's server, so that a started
        /// SyleRioX logs in and keeps running.
        /// </summary>
        public LauncherTests()
        {
            // The launcher and SyleRioX.exe have to sit side by side, so the whole output folder
            // is copied, subfolders included.
            CopyFolder(AppContext.BaseDirectory, _folder);
            string config = Path.Combine(_folder, "StreamingAssets", "config-local.json");
            // Only the copy's config is rewritten. TrimEnd drops a trailing slash from Url, so the
            // replacement matches the slash-free form it replaces.
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:5080", _server.Url.TrimEnd('/')));
        }

        public void Dispose()
        {
            // Kill(true) also ends child processes. WaitForExit makes sure no process still holds
            // files in the folder when it is deleted.
            foreach (Process process in RunningStarts())
            {
                process.Kill(true);
                process.WaitForExit();
            }
            // A file still in use makes the delete throw IOException; that is ignored so cleanup
            // goes on to stop the server.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
            _server.Stop();
        }

        [Fact]
        public void J146_StartsSyleRioXWithTheUrlThenHandsTheNextUrlToIt()
        {
            // With no SyleRioX running, the launcher has to exit with code 0 after starting one
            // itself.
            Process first = Launch("sylerio://open?page=stats");
            Assert.True(first.WaitForExit(20000));
            Assert.Equal(0, first.ExitCode);
            Process start = null;
            // SpinUntil polls for up to 20 seconds; the lambda also stores the found process in
            // start for the next assertion.
            Assert.True(SpinWait.SpinUntil(() => (start = RunningStarts().FirstOrDefault()) != null, 20000));
            // cmdline holds the arguments separated by NUL bytes, so Contains finds the URL
            // anywhere among them.
            Assert.Contains("sylerio://open?page=stats", File.ReadAllText("/proc/" + start.Id + "/cmdline"));
            // The first URL travels on the command line, not through the shared file.
            Assert.False(File.Exists(Path.Combine(_folder, "shared_url.txt")));

            // While an instance runs, the second URL is written to shared_url.txt, and Single
            // confirms no second SyleRioX was started.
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
            // The pause gives a wrongly started SyleRioX time to show up before the test asserts
            // that none is running.
            Thread.Sleep(500);
            Assert.Empty(RunningStarts());
            Assert.False(File.Exists(Path.Combine(_folder, "shared_url.txt")));
        }

        private Process Launch(string url)
        {
            // The URL is quoted so that characters such as '?' reach the launcher as one argument.
            // UseShellExecute must be false for Environment to be editable.
            ProcessStartInfo info = new ProcessStartInfo("mono", "VELVOLIOWinLauncher.exe" + (url != null ? " \"" + url + "\"" : ""))
            {
                WorkingDirectory = _folder,
                UseShellExecute = false,
            };
            // The settings other tests of this process left point elsewhere: the program's own apply.
            info.Environment.Remove("UNITY_PERSISTENT_DATA_PATH");
            info.Environment.Remove("UNITY_STREAMING_ASSETS_PATH");
            // MONO_IOMAP=all lets Mono resolve paths whose case or separators differ from the
            // files on disk.
            info.Environment["MONO_IOMAP"] = "all";
            // The credentials go through the environment so that the SyleRioX the launcher starts
            // can log in to the test server.
            info.Environment["SYLERIO_EMAIL"] = "user@example.com";
            info.Environment["SYLERIO_PASSWORD"] = AppTest.Password;
            return Process.Start(info);
        }

        /// <summary>
        /// The SyleRioX programs started from this test's folder.
        /// </summary>
        private Process[] RunningStarts()
        {
            // A process can exit between listing and reading, which throws IOException, and
            // processes of other users can refuse access; either case counts as not matching.
            return Process.GetProcesses().Where(p =>
            {
                try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").StartsWith(Path.Combine(_folder, "SyleRioX.exe")); }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            }).ToArray();
        }

        /// <summary>
        /// Recursive copy. File.Copy does not overwrite, which works here because the target folder
        /// is new for every test.
        /// </summary>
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
