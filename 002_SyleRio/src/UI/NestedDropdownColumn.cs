using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A dropdown whose open list shows one column per category (for the session graph: targets,
/// exercise, phase). Picking an item shows its label on the dropdown, closes the list and runs
/// the item's action. Each column's content keeps its item template as child 0.
/// </summary>
public class NestedDropdownColumn : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private Button _openButton;
    [SerializeField] private TMP_Text _selectedText;
    [SerializeField] private GameObject _list;
    [SerializeField] private RectTransform _listTransform;
    [SerializeField] private Transform[] _categoryContents;

    [Header("Size")]
    [SerializeField] private float _itemHeight = 30f;
    [SerializeField] private float _padding = 10f;
    [SerializeField] private float _maxHeight = 300f;

    private List<GameObject>[] _items;

    private void Awake()
    {
        InitItems();

        if (_openButton != null)
        {
            _openButton.onClick.AddListener(() => { _list.SetActive(!_list.activeSelf); });
        }
    }

    private void InitItems()
    {
        if (_items != null)
        {
            return;
        }

        _items = new List<GameObject>[_categoryContents.Length];
        for (int i = 0; i < _items.Length; i++)
        {
            _items[i] = new List<GameObject>();
            _categoryContents[i].GetChild(0).gameObject.SetActive(false);
        }
    }

    public void ClearCategory(int category)
    {
        InitItems();

        foreach (GameObject item in _items[category])
        {
            Destroy(item);
        }
        _items[category].Clear();
    }

    public void AddItemToCategory(int category, string label, Action onClick)
    {
        InitItems();

        GameObject item = Instantiate(_categoryContents[category].GetChild(0).gameObject, _categoryContents[category]);
        item.GetComponentInChildren<TMP_Text>(true).text = label;
        item.SetActive(true);

        Button button = item.GetComponentInChildren<Button>(true);
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() =>
        {
            if (_selectedText != null)
            {
                _selectedText.text = label;
            }
            _list.SetActive(false);
            onClick?.Invoke();
        });

        _items[category].Add(item);
    }

    /// <summary>
    /// The list is as tall as its longest column, up to _maxHeight.
    /// </summary>
    public void RecalculateSize()
    {
        InitItems();

        int rows = 0;
        foreach (List<GameObject> items in _items)
        {
            rows = Mathf.Max(rows, items.Count);
        }

        if (_listTransform != null)
        {
            float height = Mathf.Min(rows * _itemHeight + _padding, _maxHeight);
            _listTransform.sizeDelta = new Vector2(_listTransform.sizeDelta.x, height);
        }
    }
}
