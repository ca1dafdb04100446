/*
 * Fills a dropdown with the questions that have a short title in the current language, after a
 * fixed "show none" entry, and passes the chosen question's Instance to the graph. Option index i
 * maps to _questions[i - 1], so the options and the array must stay aligned.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PrePostDropdownManager : MonoBehaviour
{
    public PopulateGraphSession PopulateGraph;
    private EADResultQuestion[] _questions;

    private void Start()
    {
        var dropdown = GetComponent<Dropdown>();
        dropdown.ClearOptions();
        dropdown.options.Add(new Dropdown.OptionData("PRE-POST RESULTS: SHOW NONE"));
        _questions = Singleton<DataManager>.Instance.AllEadResults.Data.Questions.Where(q => !string.IsNullOrWhiteSpace(q.TitleShort.GetCurrentLangText())).ToArray();
        // With no titled questions the whole dropdown is hidden.
        if (_questions.Length > 0)
        {
            for (int i = 0; i < _questions.Length; i++)
            {
                var title = _questions[i].TitleShort.GetCurrentLangText().ToUpper();
                // if there is multiple instances of this title (different EAD), show ead title
                if (_questions.Count((q) => title == q.TitleShort.GetCurrentLangText().ToUpper()) > 1)
                {
                    // Repeated short titles get the EAD title appended, e.g. two "STRESS"
                    // questions become "STRESS (A)" and "STRESS (B)".
                    title = title + " (" + _questions[i].EadTitle.GetCurrentLangText().ToUpper() + ")";
                }
                dropdown.options.Add(new Dropdown.OptionData(title));
            }
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    public void OnValueChanged(int index)
    {
        if (index == 0)
        {
            // Index 0 is the "show none" entry, passed on as an empty instance.
            PopulateGraph.ShowQuestionnaireResults("");
        }
        else
        {
            PopulateGraph.ShowQuestionnaireResults(_questions[index - 1].Instance);
        }

    }
}
