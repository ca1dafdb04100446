/*
 * Shows one key/value item as a labelled chip whose remove button reports the item's key to the
 * callback set by Init.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FlexListItem : MonoBehaviour
{
    [SerializeField] private TMP_Text _label;
    [SerializeField] private Button _remove;

    private string _itemKey;
    private Action<string> _onRemove;

    private void Start()
    {
        // Added once; the lambda reads the fields at click time, so re-running Init on a reused
        // chip retargets it without stacking listeners.
        _remove.onClick.AddListener(() => 
        {
            _onRemove?.Invoke(_itemKey);
        });
    }

    public void Init(FlexList.Item item, Action<string> onRemove)
    {
        _itemKey = item.Key;
        _onRemove = onRemove;
        _label.text = item.Value;

        gameObject.SetActive(true);
    }
}
