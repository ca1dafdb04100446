/*
 * Drives a categorised dropdown. SetItems sorts the given items into child DropdownCategorySection
 * objects by matching Category. Clicking the toggle button fades the section panel in above or
 * below the control. Sections call back into this class: OnChildExpand keeps at most one section
 * open at a time, and SelectItem updates the label and closes the panel. SetItems runs Init, so it
 * must be called before sections are expanded or the panel is toggled, because sections read
 * Parent and the panel needs _sectionContainer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static UnityEngine.RectTransform;

public class DropdownCategory : MonoBehaviour {
    /// <summary>
    /// Holds -1 when nothing is selected. Otherwise it holds the ListIndex of the chosen item.
    /// </summary>
    public int SelectedIndex { get; private set; }

    [Header("Setup")]
    [SerializeField] private TMP_Text _label;
    [SerializeField] private TMP_Text _placeholder;
    [SerializeField] private Button _toggleButton;
    [SerializeField] private Transform _arrow;
    [SerializeField] private DropdownCategorySection[] _sections;
    [SerializeField] private CanvasGroup _sectionCanvasGroup;

    [Header("Settings")]
    public float SectionExpandHeight = 200f;
    [SerializeField] private float _fadeDuration = 0.1f;
    public Color SectionExpandColor = new Color(1, 0.86f, 0.6f);
    public Color SectionCollapseColor = new Color(1, 1, 1, 0.75f);

    private RectTransform _sectionContainer;
    /// <summary>
    /// The running fade is kept so that a new expand or collapse can stop it, rather than two fades
    /// writing alpha at once.
    /// </summary>
    private Coroutine _fadeCoroutine;

    public Action OnItemSelect { get; set; }

    private bool isInitialized;
    /// <summary>
    /// Runs only once. It links every section back to this object so their Expand and Collapse can
    /// read Parent, and it starts the panel fully transparent.
    /// </summary>
    private void Init() {
        if (isInitialized) {
            return;
        }
        isInitialized = true;
        _sectionContainer = _sectionCanvasGroup.GetComponent<RectTransform>();
        for (int i = 0; i < _sections.Length; ++i) {
            _sections[i].Parent = this;
        }
        _toggleButton.onClick.AddListener(() => TogglePanel(true));
        _sectionCanvasGroup.alpha = 0;
    }

    /// <summary>
    /// Shows the placeholder in place of the label. It does not clear the section checkmarks.
    /// </summary>
    public void ClearSelection() {
        _label.gameObject.SetActive(false);
        _placeholder.gameObject.SetActive(true);
        SelectedIndex = -1;
    }

    public void ClearItems() {
        for (int i = 0; i < _sections.Length; ++i) {
            _sections[i].ClearItems();
        }
    }

    /// <summary>
    /// Called by a section before it marks itself expanded, so that section is never the one found
    /// here. Because sections follow this protocol, at most one is open, which is why the loop
    /// stops at the first match.
    /// </summary>
    public void OnChildExpand() {
        for (int i = 0; i < _sections.Length; ++i) {
            if (_sections[i].IsExpanded) {
                _sections[i].Collapse();
                return;
            }
        }
    }

    /// <summary>
    /// Selects by list index by simulating a click in the first section that owns the index. That
    /// click comes back through the overload below and sets the label. If no section has the index,
    /// only SelectedIndex becomes -1 and the label is left unchanged.
    /// </summary>
    public void SelectItem(int index) {
        for (int i = 0; i < _sections.Length; ++i) {
            if (_sections[i].SelectItem(index)) {
                return;
            }
        }
        SelectedIndex = -1;
    }

    public void SelectItem(int index, string name, bool isInvokeOnItemSelect = true) {
        // All sections are unselected here before the clicking section sets its own SelectedItem
        // and checkmark. Reversing that order would clear the new checkmark.
        TogglePanel(false);

        // Unselect categories and collapse section if no item is selected to show a placeholder
        for (int i = 0; i < _sections.Length; ++i) _sections[i].Unselect();
        if (index == -1) {
            for (int i = 0; i < _sections.Length; ++i) {
                if (_sections[i].IsExpanded) {
                    _sections[i].Collapse();
                }
            }
        }

        SelectedIndex = index;
        _label.text = name;
        _label.gameObject.SetActive(true);
        _placeholder.gameObject.SetActive(false);

        if (isInvokeOnItemSelect) {
            OnItemSelect?.Invoke();
        }
    }

    /// <summary>
    /// Items are appended to each section's existing list, so call ClearItems first to avoid
    /// duplicates. An item whose Category matches no section is dropped. When several sections
    /// share a category, the first match gets the item.
    /// </summary>
    public void SetItems(List<DropdownSelectItem> dropdownItems) {
        Init();
        for (int i = 0; i < dropdownItems.Count; ++i) {
            for (int j = 0; j < _sections.Length; ++j) {
                if (dropdownItems[i].Category == _sections[j].Category) {
                    _sections[j].Items.Add(dropdownItems[i]);
                    break;
                }
            }
        }

        for (int i = 0; i < _sections.Length; ++i) {
            _sections[i].RefreshList();
        }
    }

    private void OnExpand() {
        // Calculate whether the section should be above/below it's parent
        bool isContentDown = (Camera.main.WorldToScreenPoint(_sectionContainer.position).y >= Screen.height / 2f);

        _sectionContainer.anchoredPosition = new Vector2(_sectionContainer.anchoredPosition.x, isContentDown ? 2 : -2); // Top/bottom padding
        // Opening downward anchors the container to the parent's bottom edge with a top pivot, so
        // it hangs below. Otherwise it anchors to the top edge with a bottom pivot and grows
        // upward.
        _sectionContainer.anchorMin = new Vector2(0, isContentDown ? 0 : 1);
        _sectionContainer.anchorMax = new Vector2(1, isContentDown ? 0 : 1);
        _sectionContainer.pivot = new Vector2(_sectionContainer.pivot.x, isContentDown ? 1f : 0f);

        // Set arrow rotation
        _arrow.localRotation = Quaternion.Euler(0, 0, -90f);

        // Fade display
        _sectionCanvasGroup.gameObject.SetActive(true);
        if (_fadeCoroutine != null) StopCoroutine(_fadeCoroutine);
        _fadeCoroutine = StartCoroutine(Fade(1));
    }

    private void OnCollapse() {
        // Set arrow rotation
        _arrow.localRotation = Quaternion.Euler(0, 0, 90f);

        // Fade display
        if (_fadeCoroutine != null) StopCoroutine(_fadeCoroutine);
        // A coroutine cannot start on an inactive object, so this skips both the fade and the
        // deactivation of the panel.
        if (gameObject.activeInHierarchy) {
            _fadeCoroutine = StartCoroutine(Fade(0, () => _sectionCanvasGroup.gameObject.SetActive(false)));
        }
    }

    /// <summary>
    /// Lerps alpha from its current value, so a fade that reverses midway continues smoothly. It
    /// uses unscaled time so it still runs when the time scale is 0. For example, with a duration
    /// of 0.1 and 0.05 elapsed, alpha is halfway. The final assignment sets the exact target, and
    /// with a zero duration the loop is skipped.
    /// </summary>
    private IEnumerator Fade(float targetValue, Action callback = null) {
        float currentValue = _sectionCanvasGroup.alpha;
        float elapsedTime = 0;

        while (elapsedTime < _fadeDuration) {
            _sectionCanvasGroup.alpha = Mathf.Lerp(currentValue, targetValue, elapsedTime / _fadeDuration);
            elapsedTime += Time.unscaledDeltaTime;
            yield return null;
        }
        _sectionCanvasGroup.alpha = targetValue;
        callback?.Invoke();
    }

    public void TogglePanel(bool toggle) {
        // Passes TogglePanel itself to AssignBlocker on the panel object before expanding or
        // collapsing.
        _sectionCanvasGroup.gameObject.AssignBlocker(toggle, TogglePanel);
        if (toggle) {
            OnExpand();
        } else {
            OnCollapse();
        }
    }
}
