/*
 * Fills a list of toggle rows from an array of items, reusing or cloning the rows that follow a
 * hidden template child, and reports which items are switched on. SetItems must run first. It
 * stores the array and links each item to its row's Toggle, which the selection methods then read
 * and set. An optional input field on a row holds free text for values that match no item.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CheckboxesGrid : MonoBehaviour
{
    public Transform OptionContainer;
    Transform template;
    ToggleGroup ToggleGroup;

    /// <summary>
    /// Same array as passed to SetItems; since Item is a struct, the Toggle written through
    /// items[i] lands in this array too.
    /// </summary>
    Item[] Items;
    TMP_InputField otherField;

    public void SetItems(Item[] items, string selectedInstance = "")
    {

        if (OptionContainer == null)
            OptionContainer = transform;

        Items = items;

        if (ToggleGroup == null)
            ToggleGroup = GetComponent<ToggleGroup>();

        if (template == null)
            template = OptionContainer.GetChild(0);

        template.gameObject.SetActive(false);

        // Rows are children 1..n after the template, so children past items.Length are leftovers
        // from a longer list and get hidden.
        for (int i = items.Length + 1; i < OptionContainer.childCount; i++)
            OptionContainer.GetChild(i).gameObject.SetActive(false);

        for (int i = 0; i < items.Length; i++)
        {
            Transform temp;
            if (OptionContainer.childCount > i + 1)
            {
                temp = OptionContainer.GetChild(i+1);
            }
            else
            {
                temp = Instantiate(template, OptionContainer);
            }

            items[i].Toggle = temp.GetComponentInChildren<Toggle>();

            temp.Find("Title").GetComponentInChildren<TextMeshProUGUI>().text = items[i].Title;
            
            Transform description = temp.Find("Description");
            if (description != null)
            {
                TextMeshProUGUI descriptionTMP = description.GetComponentInChildren<TextMeshProUGUI>();
                if (descriptionTMP != null)
                {
                    descriptionTMP.text = items[i].Description;
                }
            }
            
            Transform InputField = temp.Find("InputField");
            if (InputField != null)
            {
                if (items[i].HasInputField)
                {
                    InputField.gameObject.SetActive(true);
                    // Only one field is kept; if several rows have one, the last such row wins.
                    otherField = InputField.GetComponent<TMP_InputField>();
                }
                else
                {
                    InputField.gameObject.SetActive(false);
                }
            }

            // A row starts on if its Instance matches; the first row is also forced on when the
            // group forbids having none selected.
            items[i].Toggle.isOn = selectedInstance == items[i].Instance || (i == 0 && ToggleGroup != null && !ToggleGroup.allowSwitchOff);

            temp.gameObject.SetActive(true);
        }
    }

    public Item[] GetSelectedItems()
    {
        return Items.Where(e => e.Toggle.isOn).ToArray();
    }

    public string GetOtherFieldValue()
    {
        if (otherField != null)
            return otherField.text;
        return "";
    }

    public void SelectFirstItem()
    {
        if (otherField != null)
            otherField.text = "";
        if (Items.Length > 0)
        {
            for (int i = 1; i < Items.Length; i++)
            { 
                Items[i].Toggle.isOn = false;
            }

            Items[0].Toggle.isOn = true;
        }
    }

    public void SelectItem(string instance)
    {
        bool foundInsance = false;

        if (!string.IsNullOrWhiteSpace(instance))
        {
            for (int i = 0; i < Items.Length; i++)
            {
                if (instance == Items[i].Instance)
                {
                    Items[i].Toggle.isOn = true;
                    foundInsance = true;
                }
                else
                {
                    Items[i].Toggle.isOn= false;
                }
            }
        }

        if (otherField != null)
            otherField.text = "";

        // A value that matches no item, or a blank one, turns the last item on and puts any
        // non-blank text into the field, e.g. "yoga" selects the last item with that text; a blank
        // value skips the clearing loop above.
        if (!foundInsance && Items.Length > 0)
        {
            int lastIndex = Items.Length - 1;
            Items[lastIndex].Toggle.isOn = true;
            if (otherField != null && !string.IsNullOrWhiteSpace(instance)) 
                otherField.text = instance;
        }
    }

    public struct Item
    {
        public Toggle Toggle;
        public string Instance;
        public string Title;
        public string Description;
        public bool HasInputField;
    }
}
