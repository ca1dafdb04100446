/*
 * Displays one dropdown row. Init stores its list index and title, shows or hides the divider line
 * and activates the row, and SetSelection shows the dot that marks it as chosen.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DropdownQuestionnaireItem : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _title;
    [SerializeField] private GameObject _line;
    [SerializeField] private GameObject _dot;

    [SerializeField]
    private Button _preview;

    public Button SelectButton;
    public int ListIndex;
    
    public void Init(int listIndex, string title, bool isLineEnabled)
    {   
        ListIndex = listIndex;
        _title.text = title;
        _line.SetActive(isLineEnabled);
        gameObject.SetActive(true);
    }

    public void SetSelection(bool value)
    {
        _dot.SetActive(value);
    }
}
