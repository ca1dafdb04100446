/*
 * Renders the pre-training exercise page. A single exercise shows as a name with its targets and
 * seconds; several exercises become a radio group of toggles, built by reusing existing children
 * or cloning the group's first child. Each toggle reports (index, isOn) through the callback given
 * to Init, which is how the popup selects the exercise and then calls PopulateDualTaskItems to
 * fill the second radio group. That group always gets a leading None entry, so callback index 0
 * means none and index i means answer i - 1. Child 0 of each group is a template that is hidden
 * and never shown itself.
 */
using SyleRio.Tooltip;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Used with the Pre-Training Popup and used to render the NTe and dual-task selection radio groups.
/// </summary>
public class PreTrainingExerciseSelect : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private Color _titleColorEnabled;
    [SerializeField] private Color _titleColorDisabled;
    [SerializeField] private GameObject _sessionTitleSingle;
    [SerializeField] private GameObject _sessionTitleMultiple;
    [SerializeField] private TextMeshProUGUI _sessionNameSingle;
    [SerializeField] private GameObject _sessionRadioGroup;
    [SerializeField] private GameObject _sessionRadioItem;
    [SerializeField] private TooltipHoverItem _sessionSingleInfoHover;
    [SerializeField] private TextMeshProUGUI _targetsTitle;
    [SerializeField] private TextMeshProUGUI _secondsTitle;
    [SerializeField] private GameObject _circleTargets;
    [SerializeField] private GameObject _circleTargetsUnselected;
    [SerializeField] private GameObject _circleSeconds;
    [SerializeField] private GameObject _circleSecondsUnselected;
    [SerializeField] private TextMeshProUGUI _targetsNumber;
    [SerializeField] private TextMeshProUGUI _secondsNumber;
    [SerializeField] private GameObject _dtColumn;
    [SerializeField] private GameObject _dtSeparator;
    [SerializeField] private GameObject _dtRadioGroup;

    /// <summary>
    /// With exactly one exercise, the callback fires at once with (0, true). With several, every
    /// toggle starts off and the one matching selectedInstance is turned on, which fires its
    /// listener. An empty list leaves the radio group and the single name hidden.
    /// </summary>
    public void Init(List<PreTraining.PreTrainingNTeItem> exercises, string selectedInstance, EADItem dualTask, Action<int, bool> callback)
    {
        // The dual-task column stays hidden until the caller repopulates it after a selection.
        PopulateDualTaskItems(null);

        if (exercises.Count == 1)
        {
            _sessionNameSingle.text = exercises[0].Name;
            SetTargetsSecondsEnabled(true, exercises[0].Targets, exercises[0].Seconds);
            // Show tooltip if we have a description
            if (exercises[0].Description != null && exercises[0].Description.Length > 0)
            {
                _sessionSingleInfoHover.gameObject.SetActive(true);
                _sessionSingleInfoHover.Text = exercises[0].Description;
            }
            else
            {
                _sessionSingleInfoHover.gameObject.SetActive(false);
            }
            callback.Invoke(0, true);
        }
        else
        {
            SetTargetsSecondsEnabled(false);
            // Hide all presets last one in hierarchy that'll be the template
            for (int i = 0; i < _sessionRadioGroup.transform.childCount; i++)
            {
                _sessionRadioGroup.transform.GetChild(i).gameObject.SetActive(false);
            }
            // Render preset radiobutton and assign click event and underlying data
            for (int i = 0; i < exercises.Count; i++)
            {
                GameObject o;
                // Child i + 1 is reused if it exists; otherwise child 0 is cloned. Example: with
                // the template plus 2 children and 3 exercises, indexes 0-1 reuse children 1-2 and
                // index 2 is a new clone.
                if (_sessionRadioGroup.transform.childCount - 1 > i)
                {
                    o = _sessionRadioGroup.transform.GetChild(i + 1).gameObject;
                }
                else
                {
                    o = Instantiate(_sessionRadioGroup.transform.GetChild(0).gameObject, _sessionRadioGroup.transform);
                }
                o.transform.Find("Label").GetComponent<TextMeshProUGUI>().text = exercises[i].Name;
                // Show tooltip if we have a description
                TooltipHoverItem tooltip = o.transform.Find("InfoHover").GetComponent<TooltipHoverItem>();
                if (exercises[i].Description != null && exercises[i].Description.Trim().Length > 0)
                {
                    tooltip.Text = exercises[i].Description;
                    tooltip.gameObject.SetActive(true);
                }
                else
                {
                    tooltip.gameObject.SetActive(false);
                }
                // idx copies i so each listener keeps its own index.
                int idx = i;
                Toggle t = o.GetComponent<Toggle>();
                // Reused toggles still carry state and handlers from an earlier render, so both
                // are reset before the new listener is attached.
                t.isOn = false;
                t.onValueChanged.RemoveAllListeners();
                t.onValueChanged.AddListener((isOn) =>
                {
                    SetTargetsSecondsEnabled(isOn, exercises[idx].Targets, exercises[idx].Seconds);
                    callback.Invoke(idx, isOn);
                });
                o.gameObject.SetActive(true);
            }

            // Clears the group so that at most the preselected toggle below ends up on.
            _sessionRadioGroup.GetComponent<ToggleGroup>().SetAllTogglesOff(true);

            // If selected instance is provided, show this one as the one selected by default
            if (selectedInstance != null)
            {
                int instanceIdx = exercises.FindIndex(e => e.Instance == selectedInstance);
                if (instanceIdx != -1)
                {
                    // The child index is the list index + 1 because child 0 is the template;
                    // turning the toggle on fires its listener, so the caller receives
                    // (instanceIdx, true).
                    _sessionRadioGroup.transform.GetChild(instanceIdx + 1).GetComponent<Toggle>().isOn = true;
                }
            }
        }

        // The single title covers zero or one exercise; the multiple title and the radio group
        // appear only for more than one.
        _sessionTitleSingle.SetActive(exercises.Count <= 1);
        _sessionTitleMultiple.SetActive(exercises.Count > 1);
        _sessionNameSingle.gameObject.SetActive(exercises.Count == 1);

        _sessionRadioGroup.SetActive(exercises.Count > 1);
        RadioGroupFadeItem fade = _sessionRadioGroup.GetComponent<RadioGroupFadeItem>();
        if (fade)
        {
            fade.Init();
        }

        if (dualTask != null)
        {
            List<AnswerItem> list = dualTask.Items[0].Items[0].AnswerTemplateKey.Items;
        }
    }

    /// <summary>
    /// Switches the targets and seconds circles between their selected and unselected objects.
    /// Numbers are written only when enabled, so disabling leaves the previous values in the text
    /// fields.
    /// </summary>
    private void SetTargetsSecondsEnabled(bool enabled, int targets = 0, float seconds = 0f)
    {
        _circleTargets.SetActive(enabled);
        _circleSeconds.SetActive(enabled);
        _circleTargetsUnselected.SetActive(!enabled);
        _circleSecondsUnselected.SetActive(!enabled);
        _targetsTitle.color = enabled ? _titleColorEnabled : _titleColorDisabled;
        _secondsTitle.color = enabled ? _titleColorEnabled : _titleColorDisabled;
        if (enabled)
        {
            _targetsNumber.text = targets.ToString();
            _secondsNumber.text = seconds.ToString();
        };
    }

    /// <summary>
    /// A null or empty list hides the column and separator, which is how Init and deselection clear
    /// it. selectedInstance is an index into the rendered rows, where 0 is None.
    /// </summary>
    public void PopulateDualTaskItems(List<AnswerItem> items, Action<int> callback = null, int selectedInstance = 0)
    {
        if (items == null || items.Count == 0)
        {
            _dtColumn.SetActive(false);
            _dtSeparator.SetActive(false);
            return;
        }

        // Hide all presets last one in hierarchy that'll be the template
        for (int i = 0; i < _dtRadioGroup.transform.childCount; i++)
        {
            _dtRadioGroup.transform.GetChild(i).gameObject.SetActive(false);
        }
        
        List<DTItem> items2Add = new List<DTItem>();
        // None always comes first, so callback index 0 means no dual task.
        items2Add.Add(new DTItem() { Text = "None", Desc = "There will be no dual tasks" });
        for (int i = 0; i < items.Count; i++)
        {
            items2Add.Add(new DTItem() { Text = items[i].Text.GetCurrentLangText(), Desc = items[i].Desc.GetCurrentLangText() });
        }
        // Render preset radiobutton and assign click event and underlying data
        for (int i = 0; i < items2Add.Count; i++)
        {
            GameObject o;
            if (_dtRadioGroup.transform.childCount - 1 > i)
            {
                o = _dtRadioGroup.transform.GetChild(i + 1).gameObject;
            }
            else
            {
                o = Instantiate(_dtRadioGroup.transform.GetChild(0).gameObject, _dtRadioGroup.transform);
            }
            o.transform.Find("Label").GetComponent<TextMeshProUGUI>().text = items2Add[i].Text;
            // Show tooltip if we have a description
            TooltipHoverItem tooltip = o.transform.Find("InfoHover").GetComponent<TooltipHoverItem>();
            if (items2Add[i].Desc != null && items2Add[i].Desc.Trim().Length > 0)
            {
                tooltip.Text = items2Add[i].Desc;
                tooltip.gameObject.SetActive(true);
            }
            else
            {
                tooltip.gameObject.SetActive(false);
            }
            int idx = i;
            Toggle t = o.GetComponent<Toggle>();
            // Reused toggles keep old state and handlers, so both are reset here.
            t.isOn = false;
            t.onValueChanged.RemoveAllListeners();
            t.onValueChanged.AddListener((isOn) =>
            {
                callback?.Invoke(idx);
            });
            o.gameObject.SetActive(true);
            // Select instance
            if (i == selectedInstance)
            {
                t.isOn = true;
            }
        }

        _dtColumn.SetActive(true);
        _dtSeparator.SetActive(true);
        // Fade setup runs only when the group has a RadioGroupFadeItem.
        RadioGroupFadeItem fade = _dtRadioGroup.GetComponent<RadioGroupFadeItem>();
        if (fade)
        {
            fade.Init();
        }
    }

    /// <summary>
    /// Text and description for one dual-task row, already resolved to the current language.
    /// </summary>
    private struct DTItem
    {
        public string Text;
        public string Desc;
    }
}
