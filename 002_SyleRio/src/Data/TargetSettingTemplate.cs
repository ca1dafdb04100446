using System;

/// <summary>
/// The theme's background: the image, its blurred version and how opaque it is drawn.
/// </summary>
[Serializable]
public class TargetSettingBackground
{
    public string Url;
    public string Blur;
    public float Opacity;
}

/// <summary>
/// Pictures of the theme shown in the theme pickers: its icon and a preview of its background.
/// </summary>
[Serializable]
public class TargetSettingMedia
{
    public string Icon;
    public string BackgroundPreview;
}
