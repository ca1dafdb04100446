using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Two lists of names: the selected ones, in order, and the ones still available. An available
/// name is added at the end of the selection; a selected one can be moved up or down, or removed.
/// Each list's Content keeps its row template as child 0: a text, then its buttons in order
/// (available: add; selected: remove, up, down).
/// </summary>
public class ListReordering : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private Transform _selectedContent;
    [SerializeField] private Transform _availableContent;

    public List<string> SelectedItems { get; private set; } = new List<string>();

    private List<string> _allItems = new List<string>();

    /// <summary>
    /// allItems gives the order of the available list; selectedItems are the chosen ones, in their
    /// order.
    /// </summary>
    public void Init(List<string> allItems, List<string> selectedItems)
    {
        _allItems = new List<string>(allItems);
        SelectedItems = new List<string>(selectedItems);
        Render();
    }

    public void AddItem(string item)
    {
        SelectedItems.Add(item);
        Render();
    }

    public void RemoveItem(int index)
    {
        SelectedItems.RemoveAt(index);
        Render();
    }

    /// <summary>
    /// Moves the selected name at index by offset places (-1 up, 1 down); moves past either end
    /// are ignored.
    /// </summary>
    public void MoveItem(int index, int offset)
    {
        int newIndex = index + offset;
        if (newIndex < 0 || newIndex >= SelectedItems.Count)
        {
            return;
        }

        SelectedItems.MoveItem(index, newIndex);
        Render();
    }

    private void Render()
    {
        for (int i = 0; i < SelectedItems.Count; i++)
        {
            int index = i;
            Button[] buttons = RenderRow(_selectedContent, i, SelectedItems[i]);
            buttons[0].onClick.AddListener(() => { RemoveItem(index); });
            buttons[1].onClick.AddListener(() => { MoveItem(index, -1); });
            buttons[1].interactable = index > 0;
            buttons[2].onClick.AddListener(() => { MoveItem(index, 1); });
            buttons[2].interactable = index < SelectedItems.Count - 1;
        }
        HideRowsFrom(_selectedContent, SelectedItems.Count);

        // A name already selected is not offered again.
        int row = 0;
        foreach (string item in _allItems)
        {
            if (SelectedItems.Contains(item))
            {
                continue;
            }

            string name = item;
            Button[] buttons = RenderRow(_availableContent, row, name);
            buttons[0].onClick.AddListener(() => { AddItem(name); });
            row++;
        }
        HideRowsFrom(_availableContent, row);
    }

    /// <summary>
    /// Row i is child i + 1, cloned from the template when missing; its old listeners are removed.
    /// </summary>
    private Button[] RenderRow(Transform content, int index, string text)
    {
        GameObject rowObject = (index + 1 < content.childCount) ? content.GetChild(index + 1).gameObject : Instantiate(content.GetChild(0).gameObject, content);
        rowObject.GetComponentInChildren<TMP_Text>(true).text = text;
        rowObject.SetActive(true);

        Button[] buttons = rowObject.GetComponentsInChildren<Button>(true);
        foreach (Button button in buttons)
        {
            button.onClick.RemoveAllListeners();
        }
        return buttons;
    }

    private void HideRowsFrom(Transform content, int count)
    {
        content.GetChild(0).gameObject.SetActive(false);
        for (int i = count + 1; i < content.childCount; i++)
        {
            content.GetChild(i).gameObject.SetActive(false);
        }
    }
}
