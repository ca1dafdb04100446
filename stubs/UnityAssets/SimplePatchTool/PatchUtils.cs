// Stands in for SimplePatchTool's PatchUtils (the installed app's version).
using System.Reflection;

namespace SimplePatchToolCore
{
    public static class PatchUtils
    {
        // The running program's version (major.minor.build), or null when it has none.
        public static string GetCurrentAppVersion(string projectName = null, string versionInfoFilename = null)
        {
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry == null || entry.GetName().Version == null)
            {
                return null;
            }
            return entry.GetName().Version.ToString(3);
        }
    }
}
