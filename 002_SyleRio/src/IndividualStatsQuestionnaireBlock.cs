/*
 * Fills one questionnaire result row from a question definition and the user's answer string. Init
 * first resets the answer views, then picks one of two displays. One is a plain text line. The
 * other is a circle with a number and unit, which can be tinted from a gradient. Init then shows
 * or hides the average circle and sets up the separator below the row.
 */
using System.Linq;
using TMPro;
using UnityEngine;

public class IndividualStatsQuestionnaireBlock : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _eadTitle;
    [SerializeField] private TMP_Text _label;
    [SerializeField] private RectTransform _separator;
    [SerializeField] private GameObject _separatorPadding;

    [Header("Answer")]
    [SerializeField] private Color _answerDefaultColor = new Color(1, 1, 1, 0.75f);
    [SerializeField] private TMP_Text _answerText;
    [SerializeField] private UnityEngine.UI.Image _answerCircle;
    [SerializeField] private TMP_Text _answerNumber;
    [SerializeField] private TMP_Text _answerUnit;

    [Header("Average")]
    [SerializeField] private UnityEngine.UI.Image _averageCircle;
    [SerializeField] private TMP_Text _averageValue;

    public enum SeperatorMode
    {
        None,
        Half,
        Full
    }
    
    /// <summary>
    /// Init must run before the row is shown, since every visible element depends on its arguments.
    /// </summary>
    public void Init(string eadTitle, EADResultQuestion eadResult, string answer, SeperatorMode separatorMode, Gradient gradient)
    {
        // These lines restore the default colours and hide both answer displays, so nothing from
        // an earlier Init remains before one display is chosen.
        _answerCircle.color = _answerDefaultColor;
        _answerNumber.color = _answerDefaultColor;
        _answerText.gameObject.SetActive(false);
        // The circle's parent holds the number and unit together, so toggling it shows or hides
        // the whole numeric display.
        _answerCircle.transform.parent.gameObject.SetActive(false);

        _eadTitle.text = eadTitle;
        string titleShort = eadResult.TitleShort.GetCurrentLangText();
        // This falls back to the full title when the short title is null or empty.
        _label.text = string.IsNullOrEmpty(titleShort) ? eadResult.Title.GetCurrentLangText() : titleShort;

        // An answer that does not parse as a number goes to the else branch and is shown as raw
        // text.
        if (float.TryParse(answer, out var answerValue))
        {
            if (eadResult.Type == "select" || eadResult.Type == "list")
            {
                // The answer is a zero-based index and item sequences start at one, so an answer
                // of "2" selects the item whose Sequence is 3.
                var text = eadResult.Items.FirstOrDefault(i => i.Sequence == answerValue + 1).Text.GetCurrentLangText();
                if (eadResult.IsCalculateAverage)
                {
                    _answerNumber.text = text;
                    _answerUnit.text = eadResult.Unit.GetCurrentLangText();
                    _answerCircle.transform.parent.gameObject.SetActive(true);
                }
                else
                {
                    _answerText.text = text;
                    _answerText.gameObject.SetActive(true);
                }
            }
            else
            {
                if (eadResult.Type == "rangeselect")
                {
                    // The answer is normalised against the question's range before sampling the
                    // gradient. For example, with Min 0 and Max 10, an answer of 7.5 samples the
                    // gradient at 0.75.
                    Color circleColor = gradient.Evaluate((answerValue  - eadResult.Min) / (eadResult.Max - eadResult.Min));
                    _answerCircle.color = circleColor;
                    _answerNumber.color = circleColor;
                }
                
                // The format keeps at most two decimals and drops trailing zeros, so 3.456 becomes
                // "3.46" and 4 becomes "4".
                _answerNumber.text = answerValue.ToString("0.##");
                _answerUnit.text = eadResult.Unit.GetCurrentLangText();
                _answerCircle.transform.parent.gameObject.SetActive(true);
            }
        }
        else
        {
            _answerText.text = answer;
            _answerText.gameObject.SetActive(true);
        }

        if (eadResult.IsCalculateAverage)
        {
            _averageValue.text = eadResult.Average.ToDecimalFormat(1) + eadResult.UnitShort.GetCurrentLangText();
            _averageCircle.gameObject.SetActive(true);
        }
        else
        {
            _averageCircle.gameObject.SetActive(false);
        }

        // None hides the separator, Half shows it with padding, and Full shows it without padding.
        if (separatorMode == SeperatorMode.None)
        {
            _separator.gameObject.SetActive(false);
        }
        else
        {
            _separatorPadding.SetActive(separatorMode == SeperatorMode.Half);
            _separator.gameObject.SetActive(true);    
        }
    }
}
