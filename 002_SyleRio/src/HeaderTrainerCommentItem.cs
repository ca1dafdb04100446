/*
 * Shows one session entry with a label, a button that forwards clicks, and SetState, which
 * switches between read and unread styling.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HeaderTrainerCommentItem : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private GameObject _newIcon;
    [SerializeField] private TMP_Text _label;
    [SerializeField] private Button _button;
    [SerializeField] private GameObject _separator;
    
    public bool IsRead { get; private set; }
    
    public void Init(int sessionNumber, bool isRead, bool isShowSeparator, Action onClick)
    {
        // sessionNumber is zero-based, so 0 is shown as "In Session #1".
        _label.text = $"In Session #{sessionNumber + 1}";
        _separator.SetActive(isShowSeparator);
        SetState(isRead);
        
        _button.onClick.AddListener(() => onClick.Invoke());
    }

    public void SetState(bool isRead)
    {
        IsRead = isRead;
        // Unread entries are bold and underlined and show the new icon; read entries keep only the
        // underline and hide the icon.
        if (IsRead)
        {
            _label.fontStyle = FontStyles.Underline;
            _newIcon.SetActive(false);
        }
        else
        {
            _label.fontStyle = FontStyles.Bold | FontStyles.Underline;
            _newIcon.SetActive(true);
        }
    }
}
