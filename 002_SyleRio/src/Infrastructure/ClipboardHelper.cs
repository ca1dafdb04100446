/// <summary>
/// The system clipboard. Nothing outside the app reads it here, so the copied text is kept in
/// Text, as GUIUtility.systemCopyBuffer keeps it.
/// </summary>
public static class ClipboardHelper
{
    public static string Text { get; private set; } = "";

    public static void CopyToClipboard(string text)
    {
        Text = text;
    }
}
