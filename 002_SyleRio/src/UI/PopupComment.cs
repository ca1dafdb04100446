using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Writes or edits the comment on a session. Submit hands the text back (it may be empty, which
/// removes the comment) and closes.
/// </summary>
public class PopupComment : PopupManager
{
    [Header("Comment")]
    [SerializeField] private TMP_InputField _commentInput;

    private Action<string> _onSubmit;

    public void ShowPopup(string currentComment, Action<string> onSubmit)
    {
        _onSubmit = onSubmit;
        base.ShowPopup();
        _commentInput.text = currentComment ?? "";
    }

    public override void Submit()
    {
        string comment = _commentInput.text.Trim();
        HidePopup();
        _onSubmit?.Invoke(comment);
    }

    public override void ResetFields()
    {
        base.ResetFields();
        _commentInput.text = "";
    }
}
