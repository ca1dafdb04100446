/*
 * One option of a single-choice question: its button selects it, and Select first resets every
 * option under the same parent, so only one stays on. The click listeners can be rebuilt later
 * through ResetEvents and AddClickEvent.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class EADQuestionSelectSimpleOption : MonoBehaviour
{
    public bool IsOn { get; private set; }
    [Header("UI Style")]
    [SerializeField] 
    private Color _colorFrameSelected = new Color(1,1,1,0.5882353f);
    [Header("Setup")]
    public Image ToggleImage;
    [SerializeField]
    private TextMeshProUGUI _titleUI;
    [SerializeField]
    private Button _button;
    [SerializeField]
    private Sprite _spriteFrameSelected;
    
    private Color _colorFrameUnselected;
    

    public void Init(string title, Action onClick = null)
    {
        _titleUI.text = title;
        _colorFrameUnselected = ToggleImage.color;

        _button.onClick.RemoveAllListeners();
        // The optional hook runs before Select, so it sees the old selection.
        _button.onClick.AddListener(delegate { onClick?.Invoke(); Select();});
    }

    public void ResetEvents()
    {
        _button.onClick.RemoveAllListeners();
        _button.onClick.AddListener(Select);
    }

    public void AddClickEvent(UnityAction clickEvent)
    {
        ResetEvents();
        // Added after Select, so the extra listener runs once the new selection is already
        // applied.
        _button.onClick.AddListener(clickEvent);
    }

    public void Select()
    {
        UnselectAllSiblings();
        ToggleImage.overrideSprite = _spriteFrameSelected;
        ToggleImage.color = _colorFrameSelected;
        IsOn = true;

        var selectable = GetComponentInParent<Selectable>();
        if (selectable != null)
            selectable.Select();
    }

    private void UnselectAllSiblings()
    {
        // Expects every child of the parent to hold this component, and applies this option's
        // recorded frame color to all of them, itself included.
        for (int i = 0; i < transform.parent.childCount; i++)
        {
            var iComponent = transform.parent.GetChild(i).GetComponent<EADQuestionSelectSimpleOption>();
            iComponent.ToggleImage.overrideSprite = null;
            iComponent.ToggleImage.color = _colorFrameUnselected;
            iComponent.IsOn = false;
        }
    }
    
    public void SetColor(Color color)
    {
        // Only the frame color changes, and the next Select or sibling reset overwrites it.
        ToggleImage.color = color;
    }

    public void SetDisabled(bool disabled)
    {
        _button.interactable = !disabled;
    }
}
