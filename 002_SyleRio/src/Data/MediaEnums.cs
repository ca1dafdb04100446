/// <summary>
/// Where a media file is fetched from: the protected CDN, a local file or a plain URL.
/// </summary>
public enum MediaSource
{
    CDN,
    Local,
    URL
}

public enum MediaType
{
    Image,
    Video,
    Audio,
    Other
}

/// <summary>
/// A user folder that KnownFolders resolves.
/// </summary>
public enum KnownFolder
{
    Downloads
}
