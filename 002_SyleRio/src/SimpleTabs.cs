/*
 * Builds a row of text tabs from items, using the first child as a hidden template and reusing or
 * cloning later children. Selecting a tab recolours its text, hides its "BackgroundUnselected"
 * child and passes the item to the callback given to SetTabs. The layout is rebuilt after changes
 * so the row sizes itself.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class SimpleTabs : MonoBehaviour
{
    public Color TextColorSelected = new Color(1, 1, 1, 0.75f);
    public Color TextColorUnselected = new Color(1, 1, 1, 0.4f);

    /// <summary>
    /// The first child, cached on the first SetTabs call; tab i lives at child i + 1.
    /// </summary>
    private Transform template = null;
    /// <summary>
    /// Kept across SetTabs calls, so a later call does not reselect the first tab.
    /// </summary>
    private Transform selectedTab = null;
    private Action<Item> onClickTab;

    private void Start()
    {
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
    }

    public void SetTabs(Item[] items, Action<Item> onClickTab = null)
    {
        // use the first child as the template
        if (template == null)
        {
            template = transform.GetChild(0);
        }

        this.onClickTab = onClickTab;

        // deactivate the template
        template.gameObject.SetActive(false);

        // deactivate irrelevant children
        for (int i = items.Length + 1; i < transform.childCount; i++)
        {
            // Extra children are hidden, not destroyed, e.g. with 2 items children from index 3 on
            // are hidden.
            transform.GetChild(i).gameObject.SetActive(false);
        }

        // reactivate the relevant
        for (int _i = 0; _i < items.Length; _i++)
        {
            // capturing var for lambda
            var i = _i;

            // reuse an existing child or instantiate the template
            Transform item;
            // Tab i reuses child i + 1 when it exists, otherwise the template is cloned.
            if (transform.childCount > i + 1)
            {
                item = transform.GetChild(i + 1);
            }
            else
            {
                item = Instantiate(template, transform);
            }

            // set the text prop
            item.GetComponent<TMPro.TextMeshProUGUI>().text = items[i].Title;

            // get the button components
            var button = item.GetComponent<Button>();

            // Reused children keep old click handlers, so listeners are removed before adding the
            // new one.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                ClickTab(item, items[i]);
            });

            // "select" the first tab on startup
            if (i == 0 && selectedTab == null)
            {
                // This also fires the onClickTab assigned above, but only when no tab has been
                // selected yet.
                ClickTab(item, items[i]);
            }

            item.gameObject.SetActive(true);
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
    }

    public void ClickTab(Transform tab, Item item)
    {
        // The previous tab is returned to unselected styling before the new one is styled.
        if (selectedTab != null)
        {
            selectedTab.GetComponent<TMPro.TextMeshProUGUI>().color = TextColorUnselected;
            selectedTab.Find("BackgroundUnselected").gameObject.SetActive(true);
        }
        selectedTab = tab;
        selectedTab.GetComponent<TMPro.TextMeshProUGUI>().color = TextColorSelected;
        selectedTab.Find("BackgroundUnselected").gameObject.SetActive(false);

        onClickTab?.Invoke(item);
    }

    /// <summary>
    /// Only Title is displayed here; Instance is carried through to the click callback.
    /// </summary>
    public struct Item
    {
        public string Instance;
        public string Title;
    }
}
