/*
 * Edits a trainer's comment on one session. ShowPopup stores the session id and callback, fills
 * the text and sets the visibility state. Submit deletes the comment when the text is blank, or
 * otherwise saves it with its visibility flag through DataEditManager. On success, it records the
 * change in the TrainerCommentManager's TrainerCommentsChanged dictionary and passes the result to
 * the caller's onSubmit.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using TMPro;

public class PopupEditTrainerComment : PopupManager
{
    [SerializeField]
    private TrainerCommentManager _trainerCommentManager;

    [SerializeField]
    private TMP_InputField _comment;

    [SerializeField]
    private Button _hiddenToUserButton;

    [SerializeField]
    private HoverStyling _hiddenToUserStyle;

    [SerializeField]
    private Button _visibleToUserButton;

    [SerializeField]
    private HoverStyling _visibleToUserStyle;

    private string _sessionId;
    private Action<string, bool> _onSubmit;
    private bool _isShownToUser;

    /// <summary>
    /// Button listeners are added once here, not on each ShowPopup.
    /// </summary>
    public override void Start()
    {
        base.Start();

        _hiddenToUserButton.onClick.AddListener(() => UpdateCommentState(false));
        _visibleToUserButton.onClick.AddListener(() => UpdateCommentState(true));
    }

    public void ShowPopup(string sessionId, string comment, string commentState, Action<string, bool> onSubmit)
    {
        base.ShowPopup();

        _sessionId = sessionId;
        _onSubmit = onSubmit;
        _comment.text = comment;
        // Any state other than "hidden", including null, is treated as visible.
        UpdateCommentState(commentState != "hidden");
    }

    public override void Submit()
    {
        // Blank or whitespace text deletes the comment, and onSubmit then gets an empty comment
        // and false.
        if (string.IsNullOrWhiteSpace(_comment.text))
        {
            StartCoroutine(Singleton<DataEditManager>.Instance.DeleteTrainerComment(_sessionId, (isSuccess) =>
            {
                if (isSuccess)
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Comment has been deleted.", 8f);
                    HidePopup(true);
                    UpdateDictionary(_sessionId, "", false);
                    _onSubmit("", false);
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8f);
                }
                PostSubmit();
            }));

            return;
        }

        StartCoroutine(Singleton<DataEditManager>.Instance.SetTrainerComment(_sessionId, _comment.text, _isShownToUser, (isSuccess) =>
        {
            if (isSuccess)
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Comment has been saved.", 8f);
                HidePopup(true);
                UpdateDictionary(_sessionId, _comment.text, _isShownToUser);
                _onSubmit(_comment.text, _isShownToUser);
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8f);
            }
            PostSubmit();
        }));
    }

    /// <summary>
    /// Greys out the button of the other state. Example: true disables the hidden style and enables
    /// the visible style.
    /// </summary>
    private void UpdateCommentState(bool isShownToUser)
    {
        _isShownToUser = isShownToUser;
        _hiddenToUserStyle.IsDisabled = _isShownToUser;
        _visibleToUserStyle.IsDisabled = !_isShownToUser;
    }

    /// <summary>
    /// Creates an entry on a session's first change; later changes overwrite it. Visible is stored
    /// as "read" and hidden as "hidden", the value ShowPopup tests for.
    /// </summary>
    private void UpdateDictionary(string sessionId, string comment, bool isShownToUser)
    {
        if (!_trainerCommentManager.TrainerCommentsChanged.ContainsKey(sessionId))
        {
            _trainerCommentManager.TrainerCommentsChanged.Add(sessionId, new TrainerCommentInfo());
        }

        _trainerCommentManager.TrainerCommentsChanged[sessionId].TrainerComment = comment;
        _trainerCommentManager.TrainerCommentsChanged[sessionId].TrainerCommentState = (isShownToUser) ? "read" : "hidden";
    }
}
