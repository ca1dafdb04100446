/// <summary>
/// Constants shared by the training scene.
/// </summary>
public static class Globals
{
    /// <summary>
    /// Metres in one foot: speeds given in feet per second times this are in metres per second.
    /// </summary>
    public const float FtToM = 0.3048f;
}
