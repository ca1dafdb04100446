/*
 * Base class for a table column that holds one UI element per visible row slot. Subclasses clear a
 * slot by its index and share the active and inactive colors.
 */
using TMPro;
using UnityEngine;

public abstract class TableColumn : MonoBehaviour
{
    [SerializeField] protected TMP_Text _title;
    [SerializeField] protected Color _activeColor = new Color(1f, 1f, 1f, 0.8f);
    [SerializeField] protected Color _inactiveColor = new Color(1f, 1f, 1f, 0.3f);

    public abstract void Clear(int index);

    public string GetName()
    {
        // Returns an empty string when no title is assigned.
        return _title != null ? _title.text : "";
    }
}
