/*
 * Lets the user pick one image file from disk and reads a chosen file into memory.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class ImageUpload : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    public string GetImageFromGallery()
    {
        var extensions = new[] {
            new SFB.ExtensionFilter("Image Files", "png", "jpg", "jpeg"),
        };
 
        // Open file with filter
        var paths = SFB.StandaloneFileBrowser.OpenFilePanel("Open Image", "", extensions, false);
        
        // Returns null when the dialog is cancelled and no path comes back.
        return paths.Length > 0 ? paths[0] : null;
    }
    
    public byte[] GetBytesFromPath(string path)
    {
        // Reads the whole file in one call; a missing file gives null rather than an exception.
        if (File.Exists(path))
        {
            var bytes = File.ReadAllBytes(path);

            return bytes;
        }

        return null;
    }

}
