using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// File paths, hashes and the open-file dialog.
/// </summary>
public static class FileHelper
{
    /// <summary>
    /// The full path of a file in StreamingAssets.
    /// </summary>
    public static string GetStreamingAssetPath(string fileName)
    {
        return Path.Combine(Application.streamingAssetsPath, fileName);
    }

    /// <summary>
    /// The file name at the end of a path or URL, without any query or fragment. Example:
    /// "https://host/media/intro.mp4?v=2" gives "intro.mp4".
    /// </summary>
    public static string ExtractFileName(string path)
    {
        int queryIndex = path.IndexOfAny(new[] { '?', '#' });
        if (queryIndex >= 0)
        {
            path = path.Substring(0, queryIndex);
        }
        int separatorIndex = path.LastIndexOfAny(new[] { '/', '\\' });
        return path.Substring(separatorIndex + 1);
    }

    /// <summary>
    /// The MD5 of a file's contents as lower-case hex.
    /// </summary>
    public static string CalculateMD5(string path)
    {
        using (MD5 md5 = MD5.Create())
        using (FileStream stream = File.OpenRead(path))
        {
            return ToHex(md5.ComputeHash(stream));
        }
    }

    /// <summary>
    /// The MD5 of the bytes as lower-case hex, comparable with CalculateMD5(path).
    /// </summary>
    public static string CalculateMD5(byte[] data)
    {
        using (MD5 md5 = MD5.Create())
        {
            return ToHex(md5.ComputeHash(data));
        }
    }

    /// <summary>
    /// Asks the user for one file with one of the extensions. Returns null when cancelled.
    /// </summary>
    public static string GetFileFromUser(string title, string filterName, string[] extensions)
    {
        var filters = new[] { new SFB.ExtensionFilter(filterName, extensions) };
        string[] paths = SFB.StandaloneFileBrowser.OpenFilePanel(title, "", filters, false);
        if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
        {
            return null;
        }
        return paths[0];
    }

    /// <summary>
    /// The file's bytes. Throws when the file can't be read, e.g. while another program holds it
    /// open for writing.
    /// </summary>
    public static byte[] GetBytesFromPath(string path)
    {
        return File.ReadAllBytes(path);
    }

    private static string ToHex(byte[] hash)
    {
        StringBuilder builder = new StringBuilder(hash.Length * 2);
        foreach (byte b in hash)
        {
            builder.Append(b.ToString("x2"));
        }
        return builder.ToString();
    }
}
