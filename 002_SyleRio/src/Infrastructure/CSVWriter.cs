using System.IO;
using UnityEngine;

/// <summary>
/// Writes CSV files under the persistent data folder.
/// </summary>
public static class CSVWriter
{
    /// <summary>
    /// Writes the lines, already comma-separated, one per row, replacing any file of that name.
    /// Returns the file's full path.
    /// </summary>
    public static string WriteCSV(string fileName, string[] lines)
    {
        string path = Path.Combine(Application.persistentDataPath, fileName);
        File.WriteAllLines(path, lines);
        return path;
    }
}
