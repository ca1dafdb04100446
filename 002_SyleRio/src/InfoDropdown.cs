/*
 * Expands and collapses a description panel from a Toggle. Turning it on plays the arrow rotation,
 * shows the panel at full alpha and calls ScrollToTop on the scroll view. Turning it off reverses
 * the arrow and hides the panel.
 */
using UnityEngine;
using UnityEngine.UI;

public class InfoDropdown : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] 
    private Toggle _toggle; 
    
    [SerializeField]
    private PlayUIAnimation _arrowAnimation;

    [SerializeField]
    private CanvasGroup _descriptionCanvasGroup;
    
    [SerializeField]
    private ScrollRect _scrollRect;

    void Start()
    {
        _toggle.onValueChanged.AddListener(ToggleDescription);
    }
    
    private void OnDisable()
    {
        // Snaps the arrow to -90 degrees when the description is active and to 90 otherwise, so
        // its angle matches the panel regardless of how far the animation had run.
        _arrowAnimation.GetComponent<RectTransform>().localEulerAngles = _descriptionCanvasGroup.gameObject.activeSelf 
            ? new Vector3(0, 0, -90) 
            : new Vector3(0, 0, 90);
    }

    private void ToggleDescription(bool isOn)
    {
        if (isOn)
        {
            Expand();
        }
        else
        {
            Collapse();
        }
    }

    private void Expand()
    {
        _arrowAnimation.PlayRotateArrow(true);
        _descriptionCanvasGroup.gameObject.SetActive(true);
        _descriptionCanvasGroup.alpha = 1f;
        _scrollRect.ScrollToTop();
    }

    private void Collapse()
    {
        _arrowAnimation.PlayRotateArrow(false);;
        _descriptionCanvasGroup.gameObject.SetActive(false);
        _descriptionCanvasGroup.alpha = 0f;
    }
}
