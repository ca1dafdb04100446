using TMPro;
using UnityEngine;

/// <summary>
/// The label of a table action button ("Delete user" / "Delete users"): singular when exactly one
/// row is selected, plural otherwise. It follows the table's selection; the owner may change the
/// two texts and call RenderText.
/// </summary>
public class TableActionButton : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private Table _table;
    [SerializeField] private TMP_Text _text;

    public string TextSingular;
    public string TextPlural;

    private void Awake()
    {
        if (_text == null)
        {
            _text = GetComponentInChildren<TMP_Text>();
        }
    }

    private void Start()
    {
        if (_table != null)
        {
            _table.OnItemSelectedChange.AddListener((TableItem item) => { RenderText(); });
        }

        RenderText();
    }

    public void RenderText()
    {
        if (_text == null)
        {
            return;
        }

        int count = (_table != null) ? _table.CountSelectedItems() : 0;
        _text.text = (count == 1) ? TextSingular : TextPlural;
    }
}
