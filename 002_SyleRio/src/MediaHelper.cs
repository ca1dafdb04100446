/*
 * Loads images and audio from a CDN, a local file or a plain URL, and caches remote files under
 * the persistent data path. CDN requests go through the DataManager's CDN wrapper, which reports a
 * local path that is then loaded as a Local source, so every source ends in the same callback. URL
 * loads run as coroutines on the DataManager, while the caching methods are coroutines the caller
 * must start. The extension tables decide which files count as image, video or audio.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using System;

/// <summary>
/// Media Helper methods work with the media in the correct CDN path and returns the media as a sprite.
/// </summary>
public static class MediaHelper
{
    //System types
    private static string[] imageTypes = new string[] { ".jpeg", ".jpg", ".png" };
    /// <summary>
    /// Each table holds lowercase extensions with a leading dot, the form Path.GetExtension gives
    /// after ToLower; TryGetFile tries the entries in array order.
    /// </summary>
    private static string[] videoTypes = new string[] { ".mp4" };
    private static string[] audioTypes = new string[] { ".mp3", ".wav" };

    /// <summary>
    /// Prefetches without returning anything, since every branch passes a null or empty callback.
    /// For a CDN source the file is downloaded, and the follow-up Local load returns at once
    /// because its callback is null; with any other source the fetch methods return immediately.
    /// </summary>
    public static void FetchAndCacheMedia(string mediaType, string mediaUrl, MediaSource currentSource)
    {
        // Matched case-sensitively, so "Image" falls to the default and does nothing.
        switch (mediaType)
        {
            case "image":
                FetchSpriteFromSource(currentSource, mediaUrl, null);
                break;
            case "video":
                // Video is always requested through the CDN wrapper, whatever the source, and the
                // result is ignored.
                Singleton<DataManager>.Instance.CDNWrapper.GetObject(mediaUrl, (success, path) =>
                {
                }, true);
                break;
            case "audio":
                FetchAudioFromSource(currentSource, mediaUrl, null);
                break;
            default:
                break;
        }
    }

    #region Texture Fetching

    public static void FetchSpriteFromSource(MediaSource source, string URL, Action<Sprite> callback)
    {
        FetchTextureFromSource(source, URL, (Texture2D texture) => {
            if (texture != null)
            {
                // The sprite covers the whole texture, with its pivot at the bottom-left corner
                // and 100 pixels per unit.
                callback?.Invoke(Sprite.Create(texture, new Rect(0.0f, 0.0f, texture.width, texture.height), new Vector2(0, 0), 100.0f));
            }
            else
            {
                callback?.Invoke(null);
            }
        });
    }

    /// <summary>
    /// Resolves a texture by source: CDN downloads to a local path and recurses as Local, Local
    /// decodes the file synchronously, and URL or any other value fetches through APIUtils on a
    /// DataManager coroutine. Failures reach the callback as null.
    /// </summary>
    public static void FetchTextureFromSource(MediaSource source, string URL, Action<Texture2D> callback)
    {
        // Without a callback only the CDN branch still does work, because it downloads the file.
        if (source != MediaSource.CDN && callback == null)
        {
            return;
        }

        switch (source)
        {
            case MediaSource.CDN:
                Singleton<DataManager>.Instance.CDNWrapper.GetObject(URL, (success, path) =>
                {
                    if (success)
                    {
                        // The recursive Local call decodes the file the CDN wrapper saved at path.
                        FetchTextureFromSource(MediaSource.Local, path, callback);
                    }
                    else
                    {
                        callback?.Invoke(null);
                        Debug.LogError("Error downloading '" + URL + "' from CDN");
                    }
                }, true);
                break;
            case MediaSource.Local:
                Texture2D texture = LoadTexture(URL);
                if (callback != null)
                {
                    callback.Invoke(texture);
                }
                break;
            case MediaSource.URL:
            default:
                // No null check is needed on the callback here, because the early return has
                // already stopped non-CDN calls without one; a request error yields null.
                Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<Texture2D>(URL, (Texture2D response) =>
                {
                    callback.Invoke(response);
                },
                (UnityWebRequest error) =>
                {
                    callback.Invoke(null);
                }, false, true));
                break;
        }
    }
    #endregion

    // Audio
    #region Audi Fetching

    public static void FetchAudioFromSource(MediaSource source, string URL, Action<AudioClip> callback)
    {
        // Same rule as for textures: a null callback is accepted only for CDN, which still
        // downloads the file.
        if (source != MediaSource.CDN && callback == null)
        {
            return;
        }

        switch (source)
        {
            case MediaSource.CDN:
                Singleton<DataManager>.Instance.CDNWrapper.GetObject(URL, (success, path) =>
                {
                    if (success)
                    {
                        FetchAudioFromSource(MediaSource.Local, path, callback);
                    }
                    else
                    {
                        callback?.Invoke(null);
                        Debug.LogError("Error downloading '" + URL + "' from CDN");
                    }
                }, true);
                break;
            case MediaSource.Local:
                FetchAudioFromSource(MediaSource.URL, "file:///" + URL, callback);
                break;
            case MediaSource.URL:
            default:
                Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<AudioClip>(URL, (AudioClip response) =>
                {
                    callback.Invoke(response);
                },
                (UnityWebRequest error) =>
                {
                    callback.Invoke(null);
                }, false, true));
                break;
        }
    }

    #endregion

    #region Load Texture Methods

    /// <summary>
    /// Decodes the file with Texture2D.LoadImage, which resizes the 1x1 placeholder to the image
    /// size. Returns null when the file is missing or LoadImage cannot decode the bytes.
    /// </summary>
    public static Texture2D LoadTexture(string FilePath)
    {

        Texture2D Tex2D;
        byte[] FileData;

        if (File.Exists(FilePath))
        {
            FileData = File.ReadAllBytes(FilePath);
            Tex2D = new Texture2D(1, 1);

            if (Tex2D.LoadImage(FileData))
            {
                return Tex2D;
            }

            return null;

        }

        return null;
    }

    #endregion

    #region File Type Helpers Methods

    /// <summary>
    /// Classifies by extension, ignoring case: "clip.MP4" gives ".mp4", which matches the video
    /// table. No extension, or one in no table, gives Other.
    /// </summary>
    public static MediaType GetMediaType(string fileName)
    {
        string fileExtention = Path.GetExtension(fileName);
        if (Array.Exists(imageTypes, element => element == fileExtention.ToLower()))
        {
            return MediaType.Image;
        }
        if (Array.Exists(videoTypes, element => element == fileExtention.ToLower()))
        {
            return MediaType.Video;
        }
        if (Array.Exists(audioTypes, element => element == fileExtention.ToLower()))
        {
            return MediaType.Audio;
        }
        return MediaType.Other;
    }

    /// <summary>
    /// Trims and lowercases first, so " Video " gives Video; any other text gives Other.
    /// </summary>
    public static MediaType ParseMediaType(string s)
    {
        switch (s.Trim().ToLower())
        {
            case "image":
                return MediaType.Image;
            case "video":
                return MediaType.Video;
            case "audio":
                return MediaType.Audio;
            default:
                return MediaType.Other;
        }
    }

    /// <summary>
    /// Tries the path as given, then with each of the type's extensions appended: for Image and
    /// "media/logo" it checks media/logo, media/logo.jpeg, media/logo.jpg and then media/logo.png.
    /// output is the first path that exists, or an empty string.
    /// </summary>
    public static bool TryGetFile(MediaType mediaType, string filePath, out string output)
    {
        output = filePath;
        if (File.Exists(output))
        {
            return true;
        }

        // Other keeps this empty, so only the exact path is checked.
        string[] fileTypes = new string[0];
        if (mediaType == MediaType.Image)
        {
            fileTypes = imageTypes;
        }
        else if (mediaType == MediaType.Video)
        {
            fileTypes = videoTypes;
        }
        else if (mediaType == MediaType.Audio)
        {
            fileTypes = audioTypes;
        }

        foreach (string fileExtension in fileTypes)
        {
            output = filePath + fileExtension;
            if (File.Exists(output))
            {
                return true;
            }
        }

        output = "";
        return false;
    }

    #endregion

    #region Image Caching

    /// <summary>
    /// Returns the file location of a url based on a remote and local directory
    /// </summary>
    /// <param name="url"></param>
    /// <param name="remoteDir">The base directory in the url starts from after the domain name</param>
    /// <param name="localDir">The directory to save the file in the path persistentDataPath</param>
    /// <returns></returns>
    private static string GetFilePath(string url, string remoteDir, string localDir)
    {
        // Both directories are normalized to one leading and one trailing slash, so "media" and
        // "/media/" both become "/media/", and blank input becomes "/".
        if (string.IsNullOrWhiteSpace(remoteDir))
        {
            remoteDir = "/";
        }
        else
        {
            if (remoteDir.Trim('/').Length > 0)
            {
                remoteDir = "/" + remoteDir.Trim('/') + "/";
            }
        }

        if (string.IsNullOrWhiteSpace(localDir))
        {
            localDir = "/";
        }
        else
        {
            if (localDir.Trim('/').Length > 0)
            {
                localDir = "/" + localDir.Trim('/') + "/";
            }
        }

        string shortUrl = url.Substring(url.IndexOf(remoteDir) + remoteDir.Length);
        return Application.persistentDataPath + localDir + shortUrl;
    }

    /// <summary>
    /// Caches an image into a local directory if the image is not already in cache
    /// </summary>
    /// <param name="url"></param>
    /// <param name="remoteDir">The base directory in the url starts from after the domain name</param>
    /// <param name="localDir">The directory to save the file in the path persistentDataPath</param>
    /// <param name="callback"></param>
    /// <returns></returns>
    public static IEnumerator FetchAndCacheSprite(string url, string remoteDir, string localDir, Action<Sprite> callback)
    {
        // An empty URL ends the coroutine after logging, and the callback is not called.
        if (string.IsNullOrWhiteSpace(url))
        {
            Debug.Log("url cannot be empty");
            yield break;
        }

        string filePath = GetFilePath(url, remoteDir, localDir);
        
        // A cached copy is delivered at once. The download below still runs and, on success, calls
        // the callback again with the new file, so one request can produce two sprites.
        if (callback != null && File.Exists(filePath))
        {
            FetchSpriteFromSource(MediaSource.Local, filePath, (sprite) =>
            {
                callback.Invoke(sprite);
            });
        }

        // CacheMedia overwrites the cached file and runs this lambda only after a successful
        // write.
        yield return CacheMedia(url, filePath, () =>
        {
            if (callback != null && File.Exists(filePath))
            {
                FetchSpriteFromSource(MediaSource.Local, filePath, (sprite) =>
                {
                    callback.Invoke(sprite);
                });
            }
        });
    }

    /// <summary>
    /// Same flow as FetchAndCacheSprite: a cached texture is delivered first, then again after the
    /// download refreshes the file.
    /// </summary>
    public static IEnumerator FetchAndCacheTexture(string url, string remoteDir, string localDir, Action<Texture2D> callback)
    {
        string filePath = GetFilePath(url, remoteDir, localDir);

        if (callback != null && File.Exists(filePath))
        {
            FetchTextureFromSource(MediaSource.Local, filePath, (texture) =>
            {
                callback.Invoke(texture);
            });
        }

        yield return CacheMedia(url, filePath, () =>
        {
            if (callback != null && File.Exists(filePath))
            {
                FetchTextureFromSource(MediaSource.Local, filePath, (texture) =>
                {
                    callback.Invoke(texture);
                });
            }
        });
    }

    #region Media Caching

    /// <summary>
    /// Downloads the URL, creates any missing directories and writes the raw bytes to filePath,
    /// replacing an existing file. Connection and protocol errors are logged, and both the write
    /// and the callback are skipped.
    /// </summary>
    public static IEnumerator CacheMedia(string url, string filePath, Action callback)
    {
        var request = UnityWebRequest.Get(url);

        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.ConnectionError ||
            request.result == UnityWebRequest.Result.ProtocolError)
        {
            Debug.LogError(request.error);
        }
        else
        {
            var fileInfo = new FileInfo(filePath);
            fileInfo.Directory.Create();
            File.WriteAllBytes(fileInfo.FullName, request.downloadHandler.data);

            callback?.Invoke();
        }
    }

    #endregion

    #endregion

}
