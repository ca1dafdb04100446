using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Extension methods shared by the scripts: JSON, cloning and lists, transforms and UI, dates in
/// the web service's format, and number formatting.
/// </summary>
public static class Extensions
{
    /// <summary>
    /// The web service's date format. Dates are sent in UTC.
    /// </summary>
    private const string APIDateFormat = "yyyy-MM-ddTHH:mm:ss";
    private const string PrettyDateFormat = "MMM dd, yyyy";

    /// <summary>
    /// Formats tried in order before a general parse: the API format, a plain date, and the
    /// "d/M/yyyy h:mm:ss tt" form some server dates use.
    /// </summary>
    private static readonly string[] APIDateFormats = { APIDateFormat, "yyyy-MM-dd", "d/M/yyyy h:mm:ss tt" };

    private const float DisabledAlpha = 0.5f;

    private static readonly JsonSerializerSettings CloneSettings = new JsonSerializerSettings
    {
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
    };

    /// <summary>
    /// The click blockers shown behind open panels, by panel.
    /// </summary>
    private static readonly Dictionary<GameObject, GameObject> Blockers = new Dictionary<GameObject, GameObject>();

    #region JSON

    /// <summary>
    /// A dictionary as a JSON object, which JsonUtility can't write.
    /// </summary>
    public static string ToJson<T>(this Dictionary<string, T> dictionary)
    {
        return JsonConvert.SerializeObject(dictionary);
    }

    #endregion

    #region Cloning and lists

    /// <summary>
    /// A copy sharing no references with the source, made through JSON.
    /// </summary>
    public static T DeepClone<T>(this T source)
    {
        if (source == null)
        {
            return default(T);
        }
        return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source, CloneSettings), CloneSettings);
    }

    /// <summary>
    /// Moves the item at oldIndex so that it ends at newIndex.
    /// </summary>
    public static void MoveItem<T>(this List<T> list, int oldIndex, int newIndex)
    {
        T item = list[oldIndex];
        list.RemoveAt(oldIndex);
        list.Insert(newIndex, item);
    }

    /// <summary>
    /// Shuffles the list in place (Fisher-Yates).
    /// </summary>
    public static void Shuffle<T>(this List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            T temp = list[i];
            list[i] = list[j];
            list[j] = temp;
        }
    }

    /// <summary>
    /// The average, or 0 for no values.
    /// </summary>
    public static float GetMean(this IEnumerable<float> values)
    {
        float sum = 0f;
        int count = 0;
        foreach (float value in values)
        {
            sum += value;
            count++;
        }
        return count == 0 ? 0f : sum / count;
    }

    public static bool Contains(this List<string> list, string value, bool ignoreCase)
    {
        StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return list.Any(item => string.Equals(item, value, comparison));
    }

    #endregion

    #region Transforms and UI

    /// <summary>
    /// Destroys the children from index keepFirstN on. Destroy waits for the end of the frame;
    /// immediate removes them at once.
    /// </summary>
    public static void ClearAllChildren(this Transform transform, int keepFirstN = 0, bool immediate = false)
    {
        for (int i = transform.childCount - 1; i >= keepFirstN; i--)
        {
            GameObject child = transform.GetChild(i).gameObject;
            if (immediate)
            {
                UnityEngine.Object.DestroyImmediate(child);
            }
            else
            {
                UnityEngine.Object.Destroy(child);
            }
        }
    }

    /// <summary>
    /// Child 0 is the template. Returns child index, cloning the template until that child
    /// exists, and activates it.
    /// </summary>
    public static GameObject PoolFirstChildGameObject(this Transform transform, int index)
    {
        GameObject template = transform.GetChild(0).gameObject;
        while (transform.childCount <= index)
        {
            UnityEngine.Object.Instantiate(template, transform);
        }

        GameObject child = transform.GetChild(index).gameObject;
        child.SetActive(true);
        return child;
    }

    /// <summary>
    /// Shows or removes an invisible blocker placed just behind the panel. A click on it, outside
    /// the panel, calls onOutsideClick(false).
    /// </summary>
    public static void AssignBlocker(this GameObject panel, bool show, Action<bool> onOutsideClick)
    {
        if (Blockers.TryGetValue(panel, out GameObject oldBlocker))
        {
            Blockers.Remove(panel);
            if (oldBlocker != null)
            {
                UnityEngine.Object.Destroy(oldBlocker);
            }
        }

        if (!show)
        {
            return;
        }

        GameObject blocker = new GameObject("Blocker");
        blocker.transform.SetParent(panel.transform.parent, false);
        blocker.transform.SetSiblingIndex(panel.transform.GetSiblingIndex());

        Image image = blocker.AddComponent<Image>();
        image.color = Color.clear;
        Button button = blocker.AddComponent<Button>();
        button.onClick.AddListener(() => onOutsideClick?.Invoke(false));

        Blockers[panel] = blocker;
    }

    public static void ScrollToTop(this ScrollRect scrollRect)
    {
        scrollRect.verticalNormalizedPosition = 1f;
    }

    public static void SetActive(this GameObject[] gameObjects, bool value)
    {
        foreach (GameObject gameObject in gameObjects)
        {
            gameObject.SetActive(value);
        }
    }

    /// <summary>
    /// True when any of the objects is active itself.
    /// </summary>
    public static bool IsActiveSelf(this GameObject[] gameObjects)
    {
        return gameObjects.Any(gameObject => gameObject.activeSelf);
    }

    /// <summary>
    /// Enables the group, or fades it and blocks its input.
    /// </summary>
    public static void SetState(this CanvasGroup canvasGroup, bool isEnabled)
    {
        canvasGroup.alpha = isEnabled ? 1f : DisabledAlpha;
        canvasGroup.interactable = isEnabled;
        canvasGroup.blocksRaycasts = isEnabled;
    }

    /// <summary>
    /// Replaces the options with the values of the pairs; the keys stay with the caller.
    /// </summary>
    public static void FillOptions(this TMP_Dropdown dropdown, List<KeyValuePair<string, string>> options)
    {
        dropdown.ClearOptions();
        dropdown.AddOptions(options.Select(option => option.Value).ToList());
    }

    #endregion

    #region Dates

    /// <summary>
    /// Parses a date from the web service, read as UTC; toLocalTime converts it to local time.
    /// Text that can't be read gives DateTime.MinValue.
    /// </summary>
    public static DateTime ToDateTimeAPI(this string date, bool toLocalTime = false)
    {
        DateTime result = date.TryToDateTime(out bool parsed);
        return parsed && toLocalTime ? result.ToLocalTime() : result;
    }

    /// <summary>
    /// Parses a date from the web service, read as UTC. Text that can't be read gives
    /// DateTime.MinValue and parsed false.
    /// </summary>
    public static DateTime TryToDateTime(this string date, out bool parsed)
    {
        const DateTimeStyles styles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AllowWhiteSpaces;
        DateTime result = DateTime.MinValue;
        parsed = !string.IsNullOrWhiteSpace(date) &&
                 (DateTime.TryParseExact(date, APIDateFormats, CultureInfo.InvariantCulture, styles, out result) ||
                  DateTime.TryParse(date, CultureInfo.InvariantCulture, styles, out result));
        return parsed ? result : DateTime.MinValue;
    }

    /// <summary>
    /// The date in the web service's format, in UTC. Local and unspecified dates are converted.
    /// </summary>
    public static string ToStringAPI(this DateTime date)
    {
        return date.ToUniversalTime().ToString(APIDateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Seconds as hours, minutes and seconds, e.g. 3725 gives "01:02:05".
    /// </summary>
    public static string ToStringTime(int seconds)
    {
        return TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A date from the web service in the given display format; text that can't be read is
    /// returned unchanged.
    /// </summary>
    public static string ToDateStringPretty(this string date, string format = PrettyDateFormat)
    {
        DateTime result = date.TryToDateTime(out bool parsed);
        return parsed ? result.ToDateStringPretty(format) : date;
    }

    public static string ToDateStringPretty(this DateTime date, string format = PrettyDateFormat)
    {
        return date.ToString(format, CultureInfo.InvariantCulture);
    }

    public static string ToDateStringPretty(this DateTimeOffset date, string format = PrettyDateFormat)
    {
        return date.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Midnight of the first day of the date's week.
    /// </summary>
    public static DateTime StartOfWeek(this DateTime date, DayOfWeek startOfWeek)
    {
        int daysSinceStart = (7 + (date.DayOfWeek - startOfWeek)) % 7;
        return date.Date.AddDays(-daysSinceStart);
    }

    /// <summary>
    /// The last moment of the last day of the date's week.
    /// </summary>
    public static DateTime EndOfWeek(this DateTime date, DayOfWeek startOfWeek)
    {
        return date.StartOfWeek(startOfWeek).AddDays(7).AddTicks(-1);
    }

    /// <summary>
    /// The given day of the month monthsAhead months after the date's month, moved back to the
    /// month's last day when the month is shorter. Example: day 31, one month after January,
    /// gives February 28 (or 29).
    /// </summary>
    public static DateTime GetDateFromTargetDay(this DateTime date, int day, int monthsAhead)
    {
        DateTime month = new DateTime(date.Year, date.Month, 1).AddMonths(monthsAhead);
        int lastDay = DateTime.DaysInMonth(month.Year, month.Month);
        return new DateTime(month.Year, month.Month, Math.Min(Math.Max(day, 1), lastDay));
    }

    #endregion

    #region Text and numbers

    /// <summary>
    /// The text between the first start character and the next end character after it, or ""
    /// when either is missing.
    /// </summary>
    public static string GetStringBetween(this string text, char start, char end)
    {
        int startIndex = text.IndexOf(start);
        if (startIndex < 0)
        {
            return "";
        }
        int endIndex = text.IndexOf(end, startIndex + 1);
        if (endIndex < 0)
        {
            return "";
        }
        return text.Substring(startIndex + 1, endIndex - startIndex - 1);
    }

    /// <summary>
    /// An amount with two decimals and thousands separators after the currency prefix, e.g.
    /// "$1,234.50", or "-$5.00" for a negative amount.
    /// </summary>
    public static string ToCurrency(this float value, string prefix)
    {
        return (value < 0f ? "-" : "") + prefix + Math.Abs(value).ToString("#,0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A number with a fixed count of decimals, at least minDigits integer digits (padded with
    /// zeros) and, when groupDigits, thousands separators. Example: 1234.5f gives "1,234.50";
    /// 7f with (0, 3, false) gives "007".
    /// </summary>
    public static string ToDecimalFormat(this float value, int decimals = 2, int minDigits = 0, bool groupDigits = true)
    {
        return ((double)value).ToDecimalFormat(decimals, minDigits, groupDigits);
    }

    public static string ToDecimalFormat(this double value, int decimals = 2, int minDigits = 0, bool groupDigits = true)
    {
        string format = (groupDigits ? "#," : "") + new string('0', Math.Max(1, minDigits));
        if (decimals > 0)
        {
            format += "." + new string('0', decimals);
        }
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Digits of the number, without the sign; 0 has one.
    /// </summary>
    public static int GetNumberOfDigits(this long value)
    {
        int digits = 1;
        // Divides toward zero, so negative numbers count the same as positive ones.
        while (value / 10 != 0)
        {
            value /= 10;
            digits++;
        }
        return digits;
    }

    public static int GetNumberOfDigits(this int value)
    {
        return ((long)value).GetNumberOfDigits();
    }

    #endregion
}
