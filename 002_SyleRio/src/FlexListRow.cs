/*
 * Fills a row's child slots with chips for a list of items and clears them again; FlexList uses it
 * both to measure single items and to show packed rows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class FlexListRow : MonoBehaviour
{
    [SerializeField] private Transform _container;

    public void Fill(FlexList.Item item, Action<string> onRemove = null) {
        // Wraps the single item in a list so both overloads share the same fill path.
        Fill(new List<FlexList.Item>() { item }, onRemove);
    }

    public void Fill(List<FlexList.Item> items, Action<string> onRemove = null) 
    {
        // Clearing first deactivates leftover chips from an earlier, longer fill; only the slots
        // indexed here are re-activated by Init.
        ClearContent();
        int index = 0;
        foreach (FlexList.Item item in items)
        {
            GameObject child = _container.PoolFirstChildGameObject(index++);
            FlexListItem flexListItem = child.GetComponent<FlexListItem>();
            flexListItem.Init(item, onRemove);
        }
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Deactivates every child slot and the row itself; Fill re-activates the row after placing its
    /// chips.
    /// </summary>
    public void ClearContent() 
    {
        for(int i = 0; i < _container.transform.childCount; i++) 
        {
            _container.transform.GetChild(i).gameObject.SetActive(false);
        }
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Reads the child at index 1 and returns its sizeDelta.x as the measured width.
    /// </summary>
    public float GetFirstItemWidth() 
    {
        Transform firstChild = _container.transform.GetChild(1);
        if (firstChild == null)
        {
            return 0.0f;
        }
        else 
        {
            return firstChild.GetComponent<RectTransform>().sizeDelta.x;
        }
    }
}
