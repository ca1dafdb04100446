/*
 * A dropdown that groups items into category sections and shows the chosen item's name in a label.
 * SetItems initialises once, then appends each item to the first section whose Category matches
 * and refreshes every section; items matching no section are dropped. The toggle button expands
 * the panel, which is anchored above or below the control depending on which half of the screen it
 * is in, and fades in through the CanvasGroup alpha. Choosing an item collapses the panel,
 * unselects every section and stores the index and label. Starting a fade stops the previous one,
 * so only one fade coroutine runs at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TooltipCategorySession : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _label;
    [SerializeField] private TMP_Text _placeholder;
    [SerializeField] private Button _toggleButton;
    [SerializeField] private Transform _arrow;
    [SerializeField] private DropdownCategorySection[] _sections;

    [SerializeField] private CanvasGroup _sectionCanvasGroup;

    [Header("Settings")]
    [SerializeField] private float _fadeDuration = 0.10f;

    public float SectionExpandHeight = 200f;
    public Color SectionExpandColor = new Color(1f, 0.86f, 0.6f);
    public Color SectionCollapseColor = new Color(1f, 1f, 1f, 0.75f);

    /// <summary>
    /// -1 means nothing is selected. SelectItem leaves it unchanged when a section accepts the
    /// index.
    /// </summary>
    public int SelectedIndex { get; private set; }

    private RectTransform _sectionContainer;

    private Coroutine _fadeCoroutine;

    private bool isInitialized;

    /// <summary>
    /// Runs once. SetItems must come before the panel is toggled, because OnExpand uses
    /// _sectionContainer, which is set here.
    /// </summary>
    private void Init()
    {
        if(isInitialized)
        {
            return;
        }

        isInitialized = true;

        _sectionContainer = _sectionCanvasGroup.GetComponent<RectTransform>();
        _toggleButton.onClick.AddListener(() => { TogglePanel(true); });
        // The panel starts invisible; Fade interpolates from whatever alpha is current.
        _sectionCanvasGroup.alpha = 0;
    }

    public void ClearSelection()
    {
        _label.gameObject.SetActive(false);
        _placeholder.gameObject.SetActive(true);
        SelectedIndex = -1;
    }

    public void ClearItems()
    {
        foreach(var section in _sections)
        {
            section.ClearItems();
        }
    }

    /// <summary>
    /// Collapses the first expanded section it finds and stops, so if two are expanded only the
    /// earlier one closes.
    /// </summary>
    public void OnChildExpand()
    {
        for(int i = 0; i < _sections.Length; i++)
        {
            if(_sections[i].IsExpanded)
            {
                _sections[i].Collapse();
                return;
            }
        }
    }

    /// <summary>
    /// Sections are tried in order and the first that accepts the index ends the search. If none
    /// accepts it, the index resets to -1 but the label is left as it is.
    /// </summary>
    public void SelectItem(int index)
    {
        for(int i = 0; i < _sections.Length; i++)
        {
            if(_sections[i].SelectItem(index))
            {
                return;
            }
        }

        SelectedIndex = -1;
    }

    public void SetItems(List<DropdownSelectItem> dropdownItems)
    {
        Init();

        // Items are added to each section's existing list, so repeated calls pile them up unless
        // the sections are cleared first.
        for(int i = 0; i < dropdownItems.Count; i++)
        {
            for(int j = 0; j < _sections.Length; j++)
            {
                if(dropdownItems[i].Category == _sections[j].Category)
                {
                    _sections[j].Items.Add(dropdownItems[i]);
                    break;
                }
            }
        }

        foreach(var section in _sections)
        {
            section.RefreshList();
        }
    }

    public void OnItemSelect(int index, string name)
    {
        TogglePanel(false);

        foreach(var section in _sections)
        {
            section.Unselect();
        }

        SelectedIndex = index;
        _label.text = name;
        _label.gameObject.SetActive(true);
        _placeholder.gameObject.SetActive(false);
    }

    private void OnExpand()
    {
        // In the upper half of the screen, the panel hangs down from the control's bottom edge:
        // anchor y is 0, pivot y is 1 and the offset is 2. Otherwise it rises from the top edge.
        // For example, a point at y 700 on a 1080-high screen is at or above 540, so the panel
        // opens downward.
        var topAnchor = Camera.main.WorldToScreenPoint(_sectionContainer.position).y >= Screen.height / 2f;
        _sectionContainer.anchoredPosition = new Vector2(_sectionContainer.anchoredPosition.x, topAnchor ? 2 : -2);
        _sectionContainer.anchorMin = new Vector2(0, topAnchor ? 0 : 1);
        _sectionContainer.anchorMax = new Vector2(1, topAnchor ? 0 : 1);
        _sectionContainer.pivot = new Vector2(_sectionContainer.pivot.x, topAnchor ? 1 : 0);
        // The arrow turns to -90 degrees on expand and +90 on collapse.
        _arrow.localRotation = Quaternion.Euler(0, 0, 90 * -1);
        _sectionCanvasGroup.gameObject.SetActive(true);

        if(_fadeCoroutine != null)
        {
            StopCoroutine(_fadeCoroutine);
        }

        _fadeCoroutine = StartCoroutine(Fade(1));
    }

    private void OnCollapse()
    {
        _arrow.localRotation = Quaternion.Euler(0, 0, 90 * 1);

        if(_fadeCoroutine != null)
        {
            StopCoroutine(_fadeCoroutine);
        }

        // A coroutine cannot start on an inactive object. In that case the container stays active
        // at its current alpha.
        if(gameObject.activeInHierarchy)
        {
            _fadeCoroutine = StartCoroutine(Fade(0, () =>
            {
                _sectionCanvasGroup.gameObject.SetActive(false);
            }));
        }
    }

    /// <summary>
    /// Lerps from the starting alpha to the target over _fadeDuration of unscaled time, so it also
    /// runs while timeScale is 0. For example, a 0.1 s fade from 0 to 1 is at 0.5 after 0.05 s. At
    /// the end it snaps to the exact target and then calls the callback.
    /// </summary>
    private IEnumerator Fade(float targetValue, Action callback = null)
    {
        var currentValue = _sectionCanvasGroup.alpha;
        var elapsedTime = 0f;

        while(elapsedTime < _fadeDuration)
        {
            _sectionCanvasGroup.alpha = Mathf.Lerp(currentValue, targetValue, elapsedTime / _fadeDuration);
            elapsedTime += Time.unscaledDeltaTime;
            yield return null;
        }

        _sectionCanvasGroup.alpha = targetValue;
        callback?.Invoke();
    }

    public void TogglePanel(bool toggle)
    {
        _sectionCanvasGroup.gameObject.AssignBlocker(toggle, TogglePanel);
        if(toggle) OnExpand(); else OnCollapse();
    }
}
