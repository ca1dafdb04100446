/// <summary>
/// Keeps the app-wide language in a static field that MultiLanguageText reads; SetLanguage maps
/// codes case-insensitively and falls back to EN.
/// </summary>
public class AppLanguage 
{
    public static LanguageCode Language;

    public static void SetLanguage(string languageCode)
    {
        // A null code throws here; "FR" and "fr" both match after lowering.
        switch (languageCode.ToLower())
        {
            case "en":
                Language = LanguageCode.EN;
                break;
            case "fr":
                Language = LanguageCode.FR;
                break;
            case "ja":
                Language = LanguageCode.JA;
                break;
            // Unknown codes such as "de" fall back to EN.
            default:
                Language = LanguageCode.EN;
                break;
        }
    }
}
