// Stands in for UnityStandaloneFileBrowser's file dialogs (SFB); no dialog is shown here.
using System;
using System.Collections.Generic;
using System.IO;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        // The paths the person picks in the next dialog; the dialog takes them and clears this. Left
        // empty, the dialog is cancelled.
        public static string[] NextSelection;

        // The picked paths that the filters let through (one at most unless multiselect).
        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            string[] picked = NextSelection ?? new string[0];
            NextSelection = null;
            List<string> paths = new List<string>();
            foreach (string path in picked)
            {
                if (Matches(path, extensions))
                {
                    paths.Add(path);
                }
                if (!multiselect && paths.Count == 1)
                {
                    break;
                }
            }
            return paths.ToArray();
        }

        private static bool Matches(string path, ExtensionFilter[] filters)
        {
            if (filters == null || filters.Length == 0)
            {
                return true;
            }
            string extension = Path.GetExtension(path).TrimStart('.');
            foreach (ExtensionFilter filter in filters)
            {
                foreach (string allowed in filter.Extensions)
                {
                    if (allowed == "*" || string.Equals(allowed, extension, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
