/*
 * Rebuilds a row of number labels, one for each integer from min to max inclusive, after clearing
 * what the container held before, so Init can be called again for new bounds.
 */
using UnityEngine.UI;
using UnityEngine;
using TMPro;

#pragma warning disable 649
public class EADQuestionRangeSelectMeter : MonoBehaviour
{
    [Header("Setup Text")]
    [SerializeField] private TMP_Text _title;

    [SerializeField] private Transform _numberContainer;
    [SerializeField] private GameObject _eadQuestionRangeSelectMeterNumberGO;

    public void Init(MultiLanguageText title, int min, int max)
    {
        if (_title != null)
        {
            _title.text = title.GetCurrentLangText();
        }

        _numberContainer.ClearAllChildren();

        for (int i = min; i <= max; i++)
        {
            Instantiate(_eadQuestionRangeSelectMeterNumberGO, _numberContainer).GetComponent<TMP_Text>().text = i.ToString();
        }
    }
}
