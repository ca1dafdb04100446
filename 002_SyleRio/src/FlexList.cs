/*
 * Lays out key/value items as removable chips packed into rows of a fixed width. Fill sorts the
 * items and calls Show, which hides the list and starts the Render coroutine. Render first puts
 * each item in its own row to measure its rendered width, then packs items greedily into rows and
 * fades the list back in. A chip's remove button runs the OnRemove wrapper built in Fill, which
 * drops the item and re-renders with the widths already stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class FlexList : MonoBehaviour
{
    [SerializeField] private float _fadeDuration = 0.1f;
    [SerializeField] private RectTransform _container;
    [SerializeField] private CanvasGroup _canvasGroup;
    [SerializeField] private GameObject _placeholder;

    /// <summary>
    /// Items in display order; each Item keeps its measured Width between renders, which lets a
    /// removal skip the measuring pass.
    /// </summary>
    private List<Item> _items = new List<Item>();
    private List<FlexListRow> _flexListRows = new List<FlexListRow>();

    private RectTransform _rootTransform;
    private float _currentScreenHeight;

    private HorizontalLayoutGroup _itemRowHorizontalLayout;
    private RectTransform _itemRowRectTransform;

    /// <summary>
    /// Built in Fill and handed to every row, so each chip's remove button reaches the same
    /// wrapper.
    /// </summary>
    private Action<string> OnRemove;

    private void Start()
    {
        // Get reference to the root transfrom of the current scene to determine when the screen size changed
        _rootTransform = transform.root.GetComponent<RectTransform>();
        _currentScreenHeight = _rootTransform.sizeDelta.y;

        // The container's first child is the row whose size and padding Render reads to get the
        // usable row width.
        Transform firstChild = _container.GetChild(0);
        if (firstChild == null)
        {
            Debug.LogWarning("Missing child item");
            return;
        }

        _itemRowHorizontalLayout = firstChild.GetComponent<HorizontalLayoutGroup>();
        _itemRowRectTransform = firstChild.GetComponent<RectTransform>();

        Show();
    }

    /// <summary>
    /// Width is set by Render's measuring pass; IsInList marks an item as already placed during the
    /// current packing pass.
    /// </summary>
    public class Item
    {
        public string Key;
        public string Value;
        public float Width;
        public bool IsInList;
    }

    public void Fill(Dictionary<string, string> dictionary, Action<string> onRemove = null)
    {
        // The caller's callback runs first, then every item with that key is removed and the rows
        // are rebuilt without remeasuring.
        OnRemove = (string removedKey) => 
        {
            onRemove?.Invoke(removedKey);
            _items.RemoveAll(i => i.Key == removedKey);
            Show(false);
        };
        // Longest values come first, so the widest items start rows and shorter ones fill the gaps
        // left beside them.
        _items = dictionary.OrderByDescending(x => x.Value.Length)
            .Select(item => new Item { Key = item.Key, Value = item.Value }).ToList();
        Show();
    }

    public List<string> GetItemKeyList()
    {
        List<string> result = new List<string>();
        foreach (Item item in _items)
        {
            result.Add(item.Key);
        }
        return result;
    }

    public Dictionary<string, string> GetItemDictionary()
    {
        Dictionary<string, string> result = new Dictionary<string, string>();
        foreach (Item item in _items)
        {
            result.Add(item.Key, item.Value);
        }
        return result;
    }

    private Coroutine _renderCoroutine;
    public void Show(bool isCalculateWidth = true)
    {
        // Stopping an unfinished render keeps two passes from adding rows to the same list at
        // once.
        if (_renderCoroutine != null)
        {
            StopCoroutine(_renderCoroutine);
        }

        // The list stays hidden and ignores clicks until Render's fade-in finishes.
        _canvasGroup.alpha = 0.0f;
        _canvasGroup.blocksRaycasts = false;

        _placeholder.SetActive(_items.Count == 0);
        // A coroutine can only start on an active object; if inactive, the list stays hidden until
        // Show runs again while active.
        if (gameObject.activeInHierarchy)
        {
            _renderCoroutine = StartCoroutine(Render(isCalculateWidth));
        }
    }

    private IEnumerator Render(bool isCalculateWidth)
    {
        // Initial pass, render all item to determine the actual items width
        if (isCalculateWidth)
        {
            _flexListRows.Clear();
            for (int i = 0; i < _items.Count; i++)
            {
                GameObject obj = _container.PoolFirstChildGameObject(i);
                _flexListRows.Add(obj.GetComponent<FlexListRow>());
                _flexListRows.Last().Fill(_items[i]);
            }

            // Waits one frame so the layout system sizes the freshly filled rows before their
            // widths are read.
            yield return null;

            // Assign the width
            for (int i = 0; i < _flexListRows.Count; i++)
            {
                _items[i].Width = _flexListRows[i].GetFirstItemWidth();
            }
        }

        // Reset all items
        for (int i = 0; i < _items.Count; i++)
        {
            _items[i].IsInList = false;
        }

        // Clear all child gameObjects
        foreach (FlexListRow flexListRow in _container.GetComponentsInChildren<FlexListRow>())
        {
            flexListRow.ClearContent();
        }

        // second pass, layout the item based on actual item width
        _itemRowRectTransform.gameObject.SetActive(true);
        // The row is activated and given a frame so its sizeDelta reflects the layout before the
        // horizontal padding is subtracted.
        yield return null;
        float listRowWidth = _itemRowRectTransform.sizeDelta.x - (_itemRowHorizontalLayout.padding.left + _itemRowHorizontalLayout.padding.right);
        _itemRowRectTransform.gameObject.SetActive(false);

        int index = 0;
        // Example: row width 300, spacing 10, widths 200, 150, 80, 60. Row one takes 200 (90
        // left), skips 150, takes 80 (0 left); row two takes 150 (140 left) and 60.
        for (int i = 0; i < _items.Count; i++)
        {
            // Check if this item is already in list
            if (_items[i].IsInList)
            {
                continue;
            }
            float remainingRowSpace = listRowWidth;
            List<Item> listForThisRow = new List<Item>();
            listForThisRow.Add(_items[i]);
            remainingRowSpace -= listForThisRow.Last().Width + _itemRowHorizontalLayout.spacing;
            _items[i].IsInList = true;

            // Check every remaining items if there's any item that fits in this row
            for (int j = 0; j < _items.Count; j++)
            {
                // A candidate only has to fit the remaining space; the spacing after it is
                // subtracted once it is placed.
                if (_items[j].IsInList || _items[j].Width > remainingRowSpace)
                {
                    continue;
                }
                listForThisRow.Add(_items[j]);
                remainingRowSpace -= listForThisRow.Last().Width + _itemRowHorizontalLayout.spacing;
                _items[j].IsInList = true;
            }

            GameObject obj = _container.PoolFirstChildGameObject(index++);
            _flexListRows.Add(obj.GetComponent<FlexListRow>());
            _flexListRows.Last().Fill(listForThisRow, OnRemove);
        }

        float timer = 0.0f;
        // Alpha ramps from 0 to 1 over _fadeDuration; Lerp clamps, and the final assignment
        // guarantees full opacity when the loop ends.
        while (timer <= _fadeDuration)
        {
            timer += Time.deltaTime;
            _canvasGroup.alpha = Mathf.Lerp(0.0f, 1.0f, (timer / _fadeDuration));
            yield return null;
        }
        _canvasGroup.alpha = 1.0f;
        _canvasGroup.blocksRaycasts = true;
    }
}
