using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A widget of the Lite home page. Collapsed it shows a summary with an expand button; expanded it
/// moves to the top and shows its full content with a collapse button. HomeDashboard, through the
/// Init callback (index, isExpand, isPlayAnimation), keeps one widget expanded at a time.
/// </summary>
public class LiteWidget : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private GameObject _collapsedContent;
    [SerializeField] private GameObject _expandedContent;
    [SerializeField] private Button _expandButton;
    [SerializeField] private Button _collapseButton;

    /// <summary>
    /// Expanded, the widget takes the whole page instead of scrolling with the others.
    /// </summary>
    public bool IsFillSpace;

    /// <summary>
    /// The widget's own place among its siblings, taken at Init; a collapsed widget goes back there.
    /// </summary>
    public int TransformSiblingIndex { get; private set; }

    private int _index;
    private Action<int, bool, bool> _onSwitch;

    public void Init(int index, Action<int, bool, bool> onSwitch)
    {
        _index = index;
        _onSwitch = onSwitch;
        TransformSiblingIndex = transform.GetSiblingIndex();

        if (_expandButton != null)
        {
            _expandButton.onClick.AddListener(() => { _onSwitch(_index, true, true); });
        }

        if (_collapseButton != null)
        {
            _collapseButton.onClick.AddListener(() => { _onSwitch(_index, false, true); });
        }
    }

    public void ExpandContent()
    {
        transform.SetSiblingIndex(0);
        SetExpanded(true);
    }

    /// <summary>
    /// siblingIndex is the place to take: the widget's own, or, when another widget expands, that
    /// widget's.
    /// </summary>
    public void CollapseContent(int siblingIndex)
    {
        transform.SetSiblingIndex(siblingIndex);
        SetExpanded(false);
    }

    /// <summary>
    /// Expands this widget through the dashboard, without the fade.
    /// </summary>
    public void ExpandInstant()
    {
        _onSwitch?.Invoke(_index, true, false);
    }

    private void SetExpanded(bool isExpanded)
    {
        if (_collapsedContent != null)
        {
            _collapsedContent.SetActive(!isExpanded);
        }

        if (_expandedContent != null)
        {
            _expandedContent.SetActive(isExpanded);
        }
    }
}
