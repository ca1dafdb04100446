using System;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;

namespace VELVOLIOWinLauncher
{
    /// <summary>
    /// Launcher that hands its first command-line argument to SyleRioX, either by starting the
    /// executable with it or by writing it to a shared file for an instance already running.
    /// </summary>
    class Program
    {
        // Import SetForegroundWindow
        [DllImport("user32.dll")]
        static extern int SetForegroundWindow(IntPtr hwnd);

        // Main(), the code-block that is ran when the program is launched
        static void Main(string[] args)
        {
            // With no arguments nothing happens, even when the application is already running.
            if(args.Length > 0)
            {
                string arg = args[0];

                // Paths are resolved from the launcher's own folder, so SyleRioX.exe and
                // shared_url.txt must sit beside it.
                string launcher_dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

                // Get number of running VELVOLIO processes
                Process[] runningProcesses = Process.GetProcessesByName("SyleRioX");

                // No VELVOLIO processes currently exist, so we launch one with command-line args
                if (runningProcesses.Length == 0)
                {
                    string VELVOLIO_loc = launcher_dir + @"\SyleRioX.exe";
                    Process.Start(VELVOLIO_loc, "\"" + arg + "\"");

                    // A fresh instance gets the argument on its command line, so the shared file
                    // is left untouched.
                    return;
                }

                // Hand the argument over to the running instance through a shared text file
                System.IO.File.WriteAllText(launcher_dir + @"\shared_url.txt", arg);


                // Interop focus foreground
                SetForegroundWindow(Process.GetProcessesByName("SyleRioX").FirstOrDefault().MainWindowHandle);
            }
        }
    }
}
