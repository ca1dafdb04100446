/*
 * One toggleable option of a multi-choice question. Init sets the label, records the text and
 * frame colors the option starts with, and wires the button to Select. Select flips IsOn and swaps
 * between those recorded colors and the selected style.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EADQuestionSelectMultiOption : MonoBehaviour
{
    public bool IsOn { get; private set; }
    [Header("UI Style")]
    [SerializeField]
    private Color _colorTextSelected = new Color(1,1,1,0.8431373f);
    [SerializeField] 
    private Color _colorFrameSelected = new Color(1,1,1,0.5882353f);
    [Header("Setup")]
    [SerializeField]
    private Image _toggleImage;
    [SerializeField]
    private TextMeshProUGUI _titleUI;
    [SerializeField]
    private Button _button;
    [SerializeField]
    private Sprite _spriteFrameSelected;
    
    private Color _colorTextUnselected;
    private Color _colorFrameUnselected;


    public void Init(string title)
    {
        _titleUI.text = title;
        // Recorded here so that deselecting restores the look the prefab had before any selection;
        // Select relies on Init having run.
        _colorTextUnselected = gameObject.GetComponentInChildren<TextMeshProUGUI>().color;
        _colorFrameUnselected = _toggleImage.color;

        _button.onClick.RemoveAllListeners();
        _button.onClick.AddListener(Select);

    }

    public void Select()
    {
        if (IsOn)
        {
            gameObject.GetComponentInChildren<TextMeshProUGUI>().color = _colorTextUnselected;
            _toggleImage.overrideSprite = null;
            _toggleImage.color = _colorFrameUnselected;
        }
        else
        {
            gameObject.GetComponentInChildren<TextMeshProUGUI>().color = _colorTextSelected;
            _toggleImage.overrideSprite = _spriteFrameSelected;
            _toggleImage.color = _colorFrameSelected;
        }
        IsOn = !IsOn;

        // Moves focus to the nearest Selectable on this object or its parents after either toggle
        // direction.
        var selectable = GetComponentInParent<Selectable>();
        if (selectable != null)
            selectable.Select();
    }
}
