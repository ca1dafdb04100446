/*
 * One row of a dropdown section, with its list index, title, separator line and checkmark. The
 * owning section attaches the click handler to SelectButton.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DropdownCategorySectionItem : MonoBehaviour {
    [Header("Setup")]
    [SerializeField] private TMP_Text _title;
    [SerializeField] private GameObject _line;
    [SerializeField] private GameObject _checkmark;
    public Button SelectButton;

    public int ListIndex;

    public void Init(int listIndex, string title, bool isLineEnabled) {
        ListIndex = listIndex;
        _title.text = title;
        _line.SetActive(isLineEnabled);
        gameObject.SetActive(true);
    }

    public void SetSelection(bool value) {
        _checkmark.SetActive(value);
    }
}
