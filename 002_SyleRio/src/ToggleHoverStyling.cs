/*
 * A Toggle that also drives a HoverStyling and a CanvasGroup, and exposes label and tooltip text
 * as string properties. Its onValueChanged listener disables the hover style when the toggle is
 * off and forwards the value. In a group that cannot be switched off, it also locks the toggle
 * that is on. Left clicks report the new state and the label through OnClick.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(HoverStyling))]
public class ToggleHoverStyling : Toggle, IPointerClickHandler
{
    public string Value { get; set; }

    public string Label
    {
        get
        {
            return _label.text;
        }
        set
        {
            _label.text = value;
        }
    }

    public string Tooltip
    {
        get
        {
            return _tooltip.Text;
        }
        set
        {
            _tooltip.Text = value;
        }
    }

    [SerializeField]
    private TMPro.TMP_Text _label;
    [SerializeField]
    private SyleRio.Tooltip.TooltipHoverItem _tooltip;

    [Header("Interactable Styling")]
    [SerializeField]
    private CanvasGroup _canvasGroup;

    [SerializeField]
    private float _disabledOpacity = 0.25f;


    private HoverStyling _hoverStyling;

    public System.Action<bool> OnValueChanged;
    public System.Action<bool, string> OnClick;

    protected override void Awake()
    {
        // Get components
        _hoverStyling = GetComponent<HoverStyling>();

        // Setup events
        onValueChanged.AddListener(value =>
        {
            _hoverStyling.IsDisabled = !value;
            OnValueChanged?.Invoke(value);

            if (group != null && !group.allowSwitchOff)
            {
                // The toggle that is on becomes non-interactable, without dimming, so it cannot be
                // clicked off. Toggles that are off stay clickable.
                SetInteractable(!isOn, false);
            }
        });

        // Runs the listener once with the starting value so the styling and lock state match it.
        onValueChanged.Invoke(isOn);
    }

    public void SetInteractable(bool value, bool isDimColor = true)
    {
        interactable = value;
        if (_canvasGroup != null)
        {
            // Dims only when the toggle is not interactable and isDimColor is true.
            _canvasGroup.alpha = (interactable || !isDimColor) ? 1f : _disabledOpacity;
            _canvasGroup.blocksRaycasts = value;
            _canvasGroup.interactable = value;
        }
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        // The base call switches isOn first, so OnClick receives the new value.
        base.OnPointerClick(eventData);

        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        OnClick?.Invoke(isOn, Label);
    }
}
