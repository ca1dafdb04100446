/*
 * A single option in a range selection that acts like a radio button among the children of its
 * parent. Select clears every sibling, including itself, and then applies the selected sprite and
 * colors; the unselected colors are captured in Init. SetColor changes the selected colors and
 * applies them at once when the option is on.
 */
using UnityEngine.UI;
using UnityEngine;
using TMPro;

#pragma warning disable 649
public class EADQuestionRangeSelectOption : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TextMeshProUGUI _titleUI;

    [Header("UI Style")]

    [SerializeField] private Sprite _spriteFrameSelected;

    /// <summary>
    /// Captured in Init: the text becomes fully transparent when unselected, and the frame returns
    /// to its starting color.
    /// </summary>
    private Color _colorTextUnselected;
    private Color _colorFrameUnselected;

    private Color _colorTextSelected = new Color(1f, 1f, 1f, 0.84313726f);
    private Color _colorFrameSelected = new Color(1f, 1f, 1f, 0.5882353f);

    public bool IsOn { get; private set; }
    public int Value { get; private set; }

    Button _button;
    /// <summary>
    /// Init must run before Select, ResetEvents or AddClickEvent, because it finds the button and
    /// stores the unselected frame color.
    /// </summary>
    public void Init(int value)
    {
        Value = value;
        _titleUI.text = Value.ToString();
        _colorTextUnselected = new Color(0, 0, 0, 0);
        _colorFrameUnselected = gameObject.GetComponentInChildren<Image>().color;
        _button = gameObject.GetComponentInChildren<Button>();
        // RemoveAllListeners removes only listeners added from code, so a repeated Init does not
        // add Select twice.
        _button.onClick.RemoveAllListeners();
        _button.onClick.AddListener(Select);
    }

    public void ResetEvents()
    {
        _button.onClick.RemoveAllListeners();
        _button.onClick.AddListener(Select);
    }

    /// <summary>
    /// Clears the added listeners first, so at most one extra click handler runs after Select.
    /// </summary>
    public void AddClickEvent(UnityEngine.Events.UnityAction clickEvent)
    {
        ResetEvents();
        _button.onClick.AddListener(clickEvent);
    }


    public void Select()
    {
        UnselectAllSiblings();

        var label = gameObject.GetComponentInChildren<TextMeshProUGUI>();
        label.color = _colorTextSelected;

        Image image = gameObject.GetComponentInChildren<Image>();
        image.overrideSprite = _spriteFrameSelected;
        image.color = _colorFrameSelected;

        IsOn = true;

        // Moves focus to the nearest Selectable in the parents, normally the question widget, so
        // the selection counts as interacting with that question.
        Selectable selectable = GetComponentInParent<Selectable>();
        if (selectable != null)
        {
            selectable.Select();
        }
    }

    /// <summary>
    /// Every child of the parent must have a TextMeshProUGUI, an Image and this component in its
    /// hierarchy. All of them take this option's unselected colors.
    /// </summary>
    private void UnselectAllSiblings()
    {
        for (int i = 0; i < transform.parent.childCount; i++)
        {
            GameObject itemSibling = transform.parent.GetChild(i).gameObject;

            var label = itemSibling.GetComponentInChildren<TextMeshProUGUI>();
            label.color = _colorTextUnselected;

            Image image = itemSibling.GetComponentInChildren<Image>();
            image.overrideSprite = null;
            image.color = _colorFrameUnselected;

            itemSibling.GetComponentInChildren<EADQuestionRangeSelectOption>().IsOn = false;
        }
    }

    public void SetColor(Color color)
    {
        _colorTextSelected = color;
        _colorFrameSelected = color;
        if(IsOn)
        {
            gameObject.GetComponentInChildren<TextMeshProUGUI>().color = _colorTextSelected;
            // The frame gets the same color as the label.
            gameObject.GetComponentInChildren<Image>().color = _colorTextSelected;
        }
    }
}
