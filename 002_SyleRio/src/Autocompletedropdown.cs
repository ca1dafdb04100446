using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// Fills a list of at most five suggestion rows by cloning a template under its parent. Each row's
/// first button raises OnAutocompleteItemClicked with the text and index, and its second raises
/// OnCloseItemClicked. The panel is shown only when suggestions exist, and it hides itself on Tab
/// or Enter.
/// </summary>
public class AutocompleteDropdown : MonoBehaviour
{
    public class OnAutocompleteItemClickedEvent : UnityEvent<string, int> { }

    [HideInInspector]
    public OnAutocompleteItemClickedEvent OnAutocompleteItemClicked;

    public class OnCloseItemClickedEvent : UnityEvent<string> { }
    public OnCloseItemClickedEvent OnCloseItemClicked;

    public GameObject ItemTemplate; 
    private Transform itemsContent;

    /// <summary>
    /// The events are created here rather than relying on serialization, so listeners can be added
    /// before any fill.
    /// </summary>
    public AutocompleteDropdown()
    {
        OnAutocompleteItemClicked = new OnAutocompleteItemClickedEvent();
        OnCloseItemClicked = new OnCloseItemClickedEvent();
    }

    public void FillWithItem(List<string> items)
    {
        itemsContent = ItemTemplate.transform.parent;
        // Child 0 is hidden, so the template row itself never shows as a suggestion.
        itemsContent.GetChild(0).gameObject.SetActive(false);

        // Every row after child 0 from the previous fill is removed.
        for (int i = 1; i < itemsContent.childCount; i++)
        {
            Destroy(itemsContent.GetChild(i).gameObject);
        }

        // Only the first five suggestions get rows, whatever the list length.
        for (int i = 0; i < Mathf.Min(items.Count, 5); i++)
        {
            GameObject item;
            if(i <= itemsContent.childCount-1) 
                item = Instantiate(ItemTemplate, itemsContent);
            else 
                item = itemsContent.GetChild(i + 1).gameObject;
            // Per-iteration copies keep each listener bound to its own row's index and text.
            var id = i;
            var username = items[i];
            item.GetComponentInChildren<TextMeshProUGUI>().text = username;
            
            var buttons = item.GetComponentsInChildren<Button>();

            if (buttons.Length > 0)
            {
                // Clearing first means a row handles a click with only the listener added here.
                buttons[0].onClick.RemoveAllListeners();
                buttons[0].onClick.AddListener(() =>
                {
                    OnAutocompleteItemClicked.Invoke(username, id);
                });
            }
            
            if (buttons.Length > 1)
            {
                buttons[1].onClick.RemoveAllListeners();
                buttons[1].onClick.AddListener(() =>
                {
                    OnCloseItemClicked.Invoke(username);
                });
            }

            item.SetActive(true);
        }

        // Rebuilding now sizes the panel to the new rows within this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
        // An empty list hides the panel.
        TogglePanel(items.Count > 0);
    }

    public void TogglePanel(bool toggle)
    {
        // Passes itself to AssignBlocker as the callback, paired with the same visibility flag.
        gameObject.AssignBlocker(toggle, TogglePanel);
        gameObject.SetActive(toggle);
    }

    void Update()
    {
        // Tab, Return and keypad Enter each close the panel.
        if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            TogglePanel(false);
        }
    }
}
