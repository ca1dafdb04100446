using System;

[Serializable]
public class MultiLanguageText
{
    public string en;
    public string fr;
    public string ja;

    /// <summary>
    /// Missing translations default to empty strings, which GetCurrentLangText then treats as
    /// absent.
    /// </summary>
    public MultiLanguageText(string enText = "", string frText = "", string jaText = "")
    {
        this.en = enText;
        this.fr = frText;
        this.ja = jaText;
    }

    public string GetCurrentLangText()
    {
        string currText = "";

        // Unrecognised enum values fall back to English, just as in AppLanguage.
        switch (AppLanguage.Language)
        {
            case LanguageCode.EN:
                currText = en;
                break;
            case LanguageCode.FR:
                currText = fr;
                break;
            case LanguageCode.JA:
                currText = ja;
                break;
            default:
                currText = en;
                break;
        }

        // Check if the currText is null or an empty (after trimmed), if it is we are going to try to get use EN instead
        if (currText == null || currText.Trim() == "") currText = (en == null) ? "" : en;

        // Text in every language is returned trimmed, so "  Hi " becomes "Hi".
        return currText.Trim();
    }
}
