/*
 * Groups TabActionItem tabs so that selection moves between them through Select and
 * DeselectActiveTab. Awake gives each tab this manager and its array position, and can optionally
 * select the first tab. ApplyStylings restyles every tab after a change, and tabs without a
 * HoverStyling read the colour fields below.
 */
using System;
using UnityEngine;

public class TabActionManager : MonoBehaviour
{
    [Header("Settings")]
    public bool IsSelectOnStart = true;
    public TabActionItem[] Tabs;

    [Header("Button")]
    public Color ButtonColorSelect = new Color(0, 0, 0, 0.33f);
    public Color ButtonColorDeselect = new Color(0, 0, 0, 0.5f);

    [Header("Text")]
    public Color TextColorSelect = new Color(1f, 0.86f, 0.6f);
    public Color TextColorDeselect = new Color(1, 1, 1, 0.5f);

    [Header("Icon")]
    public Color IconColorSelect = new Color(1f, 0.86f, 0.6f);
    public Color IconColorDeselect = new Color(1, 1, 1, 0.5f);
    
    public Action OnSelectEvent { get; set; }

    private void Awake()
    {
        // Tabs ignore Select until this loop gives them a manager. Every entry is dereferenced, so
        // the array must contain no null slots.
        for (int i = 0; i < Tabs.Length; i++)
        {
            Tabs[i].TabActionManager = this;
            Tabs[i].Index = i;
        }

        if (IsSelectOnStart && Tabs.Length > 0)
            Tabs[0].Select();
    }

    public void SetSelectedIndex(int index)
    {
        // An index at or beyond the array length is ignored.
        if (Tabs.Length > index)
            Tabs[index].Select();
    }

    public int GetSelectedIndex()
    {
        for (int i = 0; i < Tabs.Length; i++)
        {
            if (Tabs[i].IsSelected)
                return i;
        }

        // Returns -1 when no tab is selected, for example when IsSelectOnStart is false and
        // nothing has been clicked yet.
        return -1;
    }

    public void DeselectActiveTab(bool isApplyStylings = true)
    {
        for (int i = 0; i < Tabs.Length; i++)
        {
            // Stops at the first selected tab.
            if (Tabs[i].IsSelected)
            {
                Tabs[i].Deselect();
                break;
            }
        }

        if (isApplyStylings)
            ApplyStylings();
    }

    public void ApplyStylings()
    {
        for (int i = 0; i < Tabs.Length; i++)
        {
            if (Tabs[i].IsSelected)
                Tabs[i].ApplyActiveStyling();
            else
                Tabs[i].ApplyInactiveStyling();
        }
    }

    public bool IsTabUnselected(int index)
    {
        // An out-of-range index returns false, so tabs at either end treat the missing neighbour
        // as not unselected.
        if (index < 0 || index >= Tabs.Length)
            return false;

        return !Tabs[index].IsSelected;
    }
}
