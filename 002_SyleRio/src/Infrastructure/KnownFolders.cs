using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The paths of the user's known folders. On Windows they come from SHGetKnownFolderPath, so a
/// moved Downloads folder is found; elsewhere they are the usual folder under the user's home.
/// </summary>
public static class KnownFolders
{
    private static readonly Dictionary<KnownFolder, Guid> FolderIds = new Dictionary<KnownFolder, Guid>
    {
        { KnownFolder.Downloads, new Guid("374DE290-123F-4565-9164-39C4925E467B") }
    };

    private static readonly Dictionary<KnownFolder, string> FolderNames = new Dictionary<KnownFolder, string>
    {
        { KnownFolder.Downloads, "Downloads" }
    };

    public static string GetPath(KnownFolder knownFolder)
    {
        if (OperatingSystem.IsWindows())
        {
            int result = SHGetKnownFolderPath(FolderIds[knownFolder], 0, IntPtr.Zero, out IntPtr pathPointer);
            try
            {
                if (result >= 0)
                {
                    return Marshal.PtrToStringUni(pathPointer);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pathPointer);
            }
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), FolderNames[knownFolder]);
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);
}
