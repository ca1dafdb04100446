/*
 * Steps through wizard tabs, showing only the selected one. Its title and circle get SelectedColor
 * and the circle's first child is shown; the previous tab gets UnselectedColor and its child is
 * hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Wizard : MonoBehaviour
{
    [Header("GameObjects")]
    public Image[] Circles;
    public TextMeshProUGUI[] Titles;
    public GameObject[] Tabs;

    [Header("Colors")]
    public Color SelectedColor;
    public Color UnselectedColor;

    /// <summary>
    /// Start hides every tab and selects 0. Because this starts at 0, the deselect branch is
    /// skipped then.
    /// </summary>
    public int SelectedTab = 0;

    private void Start()
    {
        foreach (GameObject tab in Tabs)
        {
            tab.SetActive(false);
        }

        SelectTab(0);
    }

    /// <summary>
    /// The index is not clamped, so callers must stay within 0 to Tabs.Length - 1.
    /// </summary>
    public void NextTab()
    {
        SelectTab(SelectedTab + 1);
    }

    public void PreviousTab()
    {
        SelectTab(SelectedTab - 1);
    }

    public void SelectTab(int tab)
    {
        if(SelectedTab != tab)
        {
            Tabs[SelectedTab].SetActive(false);

            // Titles and Circles may be shorter than Tabs or hold null entries; those tabs simply
            // skip styling. Each circle needs at least one child.
            if(Titles.Length > SelectedTab) if(Titles[SelectedTab] != null) Titles[SelectedTab].color = UnselectedColor;
            if(Circles.Length > SelectedTab) if(Circles[SelectedTab] != null) Circles[SelectedTab].color = UnselectedColor;
            if(Circles.Length > SelectedTab) if(Circles[SelectedTab] != null) Circles[SelectedTab].transform.GetChild(0).gameObject.SetActive(false);
        }

        SelectedTab = tab;
        Tabs[SelectedTab].SetActive(true);

        if(Titles.Length > SelectedTab) if(Titles[SelectedTab] != null) Titles[SelectedTab].color = SelectedColor;
        if(Circles.Length > SelectedTab) if(Circles[SelectedTab] != null) Circles[SelectedTab].color = SelectedColor;
        if(Circles.Length > SelectedTab) if(Circles[SelectedTab] != null) Circles[SelectedTab].transform.GetChild(0).gameObject.SetActive(true);
    }
}
