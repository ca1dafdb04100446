/*
 * Drives a filter dropdown whose rows are toggles cloned from the first child of Content, in
 * either single-select or multi-select mode. FillItems rebuilds the rows from a string list,
 * reusing clones and hiding surplus ones. It hooks each toggle to SelectionChanged, an optional
 * per-fill callback, and ToggleClicked. In multi mode the chosen strings collect in
 * SelectedFilters; in single mode SelectedFilter, SelectedIndex and currentToggle track one
 * choice. Apply only raises OnValueChange, so listeners read the selection on confirmation.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DropdownApply : MonoBehaviour
{
   /// <summary>
   /// Used only in Multiple mode; single mode tracks its choice in SelectedFilter and SelectedIndex
   /// instead.
   /// </summary>
   [HideInInspector] public List<string> SelectedFilters;
   public string SelectedFilter;

   public Image FilterArrow;
   public GameObject Content;
   public int SelectedIndex = -1;

   public List<string> ListItems;
   private GameObject itemTemplate;
   public UnityEngine.Events.UnityEvent OnValueChange = new UnityEngine.Events.UnityEvent();
   public bool Multiple;
   public bool DefaultValue;

   private Toggle currentToggle;

   public System.Action<Toggle, bool> ToggleClicked;
   
   public void Toggle(bool open)
   {
      gameObject.AssignBlocker(open, Toggle);
      gameObject.SetActive(open);

      if (FilterArrow != null)
      {
         FilterArrow.rectTransform.Rotate(new Vector3(0, 0, 180));
      }
   }

   private void Awake()
   {
      SelectedFilters = new List<string>();
   }

   public void FillItems(List<string> items, string selectedValue = null, Action selectionChangeCallback = null)
   {
      ListItems = items;

      SelectedFilter = null;
      currentToggle = null;
      SelectedFilters.Clear();

      if (currentToggle != null)
      {
         currentToggle.isOn = false;
      }

      currentToggle = null;

      itemTemplate = Content.transform.GetChild(0).gameObject;
      itemTemplate.SetActive(false);

      // Child 0 is the template, so rows live at indices 1 to items.Count. Example: with 3 items
      // and 6 children, children 4 and 5 are hidden.
      if (Content.transform.childCount - 1 > items.Count)
      {
         for (int i = items.Count + 1; i < Content.transform.childCount; i++)
         {
            Content.transform.GetChild(i).gameObject.SetActive(false);
         }
      }

      for (int i = 0; i < items.Count; i++)
      {
         string item = items[i];

         GameObject obj;

         if (Content.transform.childCount - 1 > i)
         {
            obj = Content.transform.GetChild(i + 1).gameObject;
         }
         else
         {
            obj = Instantiate(itemTemplate, Content.transform);
         }

         obj.transform.GetComponentInChildren<TextMeshProUGUI>().text = item;

         Toggle toggle = obj.transform.GetComponentInChildren<Toggle>();
         toggle.isOn = false;
         int idxCopy = i;
         // Removes listeners left from earlier fills on reused rows before new ones are added.
         toggle.onValueChanged.RemoveAllListeners();
         toggle.onValueChanged.AddListener((bool value) =>
         {
            SelectionChanged(idxCopy, toggle, value, item);

            if (selectionChangeCallback != null)
            {
               selectionChangeCallback();
            }

            if (ToggleClicked != null)
            {
               ToggleClicked(toggle, toggle.isOn);
            }
         });

         ToggleSwapColor swapColor = toggle.GetComponent<ToggleSwapColor>();

         if (swapColor != null)
         {
            toggle.onValueChanged.AddListener((bool e) =>
            {
               swapColor.SwapColor(e);
            });
         }
         

         // Setting isOn fires the listener just added, so the preselected row also passes through
         // SelectionChanged and the per-fill callback.
         if (selectedValue != null && selectedValue == item)
         {
            toggle.isOn = true;
            SelectedFilter = selectedValue;
            currentToggle = toggle;
         }
         else if(!DefaultValue || Multiple)
         {
            toggle.isOn = DefaultValue;
         }

         obj.SetActive(true);
      }

      // This runs after the loop, so the list is rebuilt from the defaults and the selected value,
      // replacing the additions made by the toggle events.
      if (Multiple)
      {
         if (DefaultValue)
         {
            SelectedFilters = new List<string>(items);
         }
         else
         {
            SelectedFilters = new List<string>();

            if (selectedValue != null && items.Contains(selectedValue))
            {
               SelectedFilters.Add(selectedValue);
            }
         }
      }
   }

   public void Apply()
   {
      OnValueChange.Invoke();
   }

   private void SelectionChanged(int index,  Toggle toggle, bool value, string item)
   {
      if (Multiple)
      {
         if (!value && SelectedFilters.Contains(item))
         {
            SelectedFilters.Remove(item);
         }
         else if (value && !SelectedFilters.Contains(item))
         {
            SelectedFilters.Add(item);
         }
      }
      else
      {
         // Toggling the current row again only updates SelectedIndex: off gives -1, and on
         // restores its index.
         if (currentToggle == toggle)
         {
            SelectedIndex = toggle.isOn ? index : -1;
         }

         if (currentToggle != toggle)
         {
            SelectedFilter = item;

            // Turning the old toggle off re-enters SelectionChanged while it is still
            // currentToggle, which sets SelectedIndex to -1 before the lines below record the new
            // row.
            if (currentToggle != null)
            {
               currentToggle.isOn = false;
            }

            currentToggle = toggle;
            SelectedIndex = index;
         }
      }
   }

   public void UnselectItems()
   {
      if (Multiple)
      {
         // Starts at 1 to skip the template. Each toggle turned off also removes its item through
         // SelectionChanged, and the list is cleared afterwards anyway.
         for (int i = 1; i < Content.transform.childCount; i++)
         {
            Toggle itemToggle = Content.transform.GetChild(i).GetComponentInChildren<Toggle>();

            if (itemToggle != null)
            {
               itemToggle.isOn = false;
            }
         }

         SelectedFilters.Clear();
      }
      else
      {
         // SelectedFilter is not reset here and keeps its last value.
         if (currentToggle != null)
         {
            currentToggle.isOn = false;
         }

         SelectedIndex = -1;
         currentToggle = null;
      }
   }
}
