/*
 * Runs a custom dropdown list. SetItems wires the toggle button once, appends entries and rebuilds
 * one row per entry by cloning the first child of the content. Each row's click runs OnItemSelect,
 * which shows the chosen name and collapses the list. Expanding and collapsing fade the section's
 * CanvasGroup through one tracked coroutine, and the section is deactivated only after a collapse
 * fade ends. SelectedIndex holds the chosen entry's ListIndex, or -1 after clearing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class DropdownQuestionnaire : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField]
    private TMP_Text _label;
    
    [SerializeField]
    private TMP_Text _placeholder;
    
    [SerializeField]
    private Button _toggleButton; 
    
    [SerializeField]
    private Transform _arrow; 
    
    [SerializeField]
    private CanvasGroup _sectionCanvasGroup;

    [SerializeField]
    private RectTransform _content;

    [SerializeField]
    private Button _addQuestionnaire;
    
    [Header("Settings")]
    [SerializeField]
    private float _fadeDuration = 0.1f; 

    public DropdownQuestionnaireItem SelectedItem;

    private List<DropdownSelectItem> Items = new List<DropdownSelectItem>();

    private List<DropdownQuestionnaireItem> _itemGOs = new List<DropdownQuestionnaireItem>();
    
    private RectTransform _sectionContainer;
    
    private Coroutine _fadeCoroutine;

    private bool isInitialized;

    private bool _isExpanded;

    public int SelectedIndex { get; private set; }

    private void Init()
    {
        // Guards against adding the toggle listener twice when SetItems runs more than once.
        if (isInitialized) return;

        isInitialized = true;
        
        _sectionContainer = _sectionCanvasGroup.GetComponent<RectTransform>();
        _toggleButton.onClick.AddListener(() =>
        {
            if (_isExpanded)
                OnCollapse(() => _sectionCanvasGroup.gameObject.SetActive(false));
            else
                OnExpand();
        });
        _sectionCanvasGroup.alpha = 0;
    }

    /// <summary>
    /// Clear any active selections, i.e. the currently Selected option.
    /// </summary>
    public void ClearSelection()
    {
        _label.gameObject.SetActive(false);
        _placeholder.gameObject.SetActive(true);
        
        SelectedIndex = -1;
    }

    public void ClearItems()
    {
        Items = new List<DropdownSelectItem>();
        RefreshList();
    }

    public void SelectItem(int index)
    {
        // Reuses the row's own click handler, so selecting from code takes the same path as a user
        // click, including the label, the dot and the collapse.
        for (int i = 0; i < _itemGOs.Count; i++)
        {
            if (index == _itemGOs[i].ListIndex)
            {
                _itemGOs[i].SelectButton.onClick.Invoke();
                return;
            }
        }
        // If no row carries that index, only SelectedIndex is reset, and the label and placeholder
        // are left as they are.
        SelectedIndex = -1;
    }

    public void SetItems(List<DropdownSelectItem> dropdownItems)
    {
        Init();
        
        // Entries are appended to those already held; call ClearItems first to replace them.
        for(int i = 0; i < dropdownItems.Count; i++) 
            Items.Add(dropdownItems[i]);

        RefreshList();
    }

    public void OnItemSelect(int index, string name)
    {
        // Clears the previous row's dot before the click handler marks the new row.
        Unselect();
        
        SelectedIndex = index;

        _label.text = name;
        _label.gameObject.SetActive(true);
        _placeholder.gameObject.SetActive(false);

        OnCollapse(() => _sectionCanvasGroup.gameObject.SetActive(false));
    }

    private void OnExpand()
    {
        _isExpanded = true;
        // Screen y grows upward, so true here means the container sits at or above mid-screen. The
        // section is then anchored to the bottom edge with a top pivot so it hangs below;
        // otherwise it is anchored to the top edge and opens above.
        var isLowerHalf = Camera.main.WorldToScreenPoint(_sectionContainer.position).y >= Screen.height / 2f;
       
        _sectionContainer.anchoredPosition = new Vector2(_sectionContainer.anchoredPosition.x, isLowerHalf ? 2 : -2);
        _sectionContainer.anchorMin = new Vector2(0, isLowerHalf ? 0 : 1);
        _sectionContainer.anchorMax = new Vector2(1, isLowerHalf ? 0 : 1);
        _sectionContainer.pivot = new Vector2(_sectionContainer.pivot.x, isLowerHalf ? 1 : 0);
        
        _arrow.localRotation = Quaternion.Euler(0,0,-90);
        _sectionCanvasGroup.gameObject.SetActive(true);
        
        if (_fadeCoroutine != null)
            StopCoroutine(_fadeCoroutine);
        
        _fadeCoroutine = StartCoroutine(Fade(1f));
    }

    private void OnCollapse(Action callback = null)
    {
        _isExpanded = false;
        _arrow.localRotation = Quaternion.Euler(0,0,90);
        if (_fadeCoroutine != null)
            StopCoroutine(_fadeCoroutine);

        // Coroutines cannot start on an inactive object, so in that case only the flag and the
        // arrow change and the callback does not run.
        if(gameObject.activeInHierarchy)
            _fadeCoroutine = StartCoroutine(Fade(0f, callback));
    }

    private IEnumerator Fade(float targetValue , Action callback = null)
    {
        // Starting from the present alpha lets an interrupted fade carry on. With the 0.1 s
        // default, a frame at 0.05 s sets alpha halfway to the target.
        float currentValue = _sectionCanvasGroup.alpha;
        float elapsedTime = 0f;

        while (elapsedTime < _fadeDuration)
        {
            _sectionCanvasGroup.alpha = Mathf.Lerp(currentValue, targetValue, elapsedTime / _fadeDuration);
            // Unscaled time keeps the fade running while Time.timeScale is zero.
            elapsedTime += Time.unscaledDeltaTime;
            yield return null;
        }
        _sectionCanvasGroup.alpha = targetValue;
        
        callback?.Invoke();
    }

    public void RefreshList()
    { 
        _content.ClearAllChildren(1, true);
        _itemGOs.Clear();

        // Child 0 is kept as the row template, and each clone is activated by its own Init.
        var childTransform = _content.GetChild(0); 
        for (int i = 0; i < Items.Count; i++)
        {
            var item = Instantiate(childTransform, _content).GetComponent<DropdownQuestionnaireItem>();

            // Copied into locals so each listener captures this row's own values.
            var itemName = Items[i].Name;
            var itemIndex = Items[i].ListIndex;
            
            // Only the last row hides its divider line.
            item.Init(itemIndex, itemName, i != Items.Count - 1);
            
            item.SelectButton.onClick.AddListener(() =>
            {
                OnItemSelect(itemIndex, itemName);

                SelectedItem = item;
                SelectedItem.SetSelection(true);
            });
            _itemGOs.Add(item);
        }

        SelectedItem = null;
    }

    public void Unselect()
    {
        if (SelectedItem != null)
            SelectedItem.SetSelection(false);
        
        SelectedItem = null;
    }
}
