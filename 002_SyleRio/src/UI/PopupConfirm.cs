using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The shared confirmation popup. ShowPopup sets the message, the warning colour and the button
/// texts; Continue raises OnContinue and Cancel raises OnCancel, each after the popup has closed,
/// so a listener may show the popup again. Callers replace the listeners on every use.
/// </summary>
public class PopupConfirm : PopupManager
{
    [Header("Confirm")]
    public TMP_Text MessageText;
    public Button TopCloseBtn;
    public Button QuitBtn;
    public GameObject BackgroundFade;
    public Image WarningIcon;
    public Color YellowWarningColor = new Color(1f, 0.82f, 0.35f);
    public Color RedWarningColor = new Color(1f, 0.36f, 0.28f);

    public UnityEvent OnContinue = new UnityEvent();
    public UnityEvent OnCancel = new UnityEvent();

    private PopupManager _parentPopup;

    /// <summary>
    /// PopupManager's cancel button; ShowPopup wires it to CancelFlow.
    /// </summary>
    public Button CancelBtn
    {
        get { return CancelButton; }
    }

    public override void Awake()
    {
        base.Awake();

        if (TopCloseBtn != null)
        {
            TopCloseBtn.onClick.AddListener(() => { CancelFlow(); });
        }

        // A click on the fade behind the popup counts as Cancel.
        if (BackgroundFade != null && BackgroundFade.GetComponent<Button>() != null)
        {
            BackgroundFade.GetComponent<Button>().onClick.AddListener(() => { CancelFlow(); });
        }
    }

    /// <param name="showTopClose">A notice with one answer: the top close button replaces Cancel.</param>
    /// <param name="showCloseBtn">Shows the fade behind the popup, which closes it when clicked;
    /// used when the popup opens over another one.</param>
    /// <param name="parentPopup">The popup whose submit asked for this confirmation; its buttons,
    /// disabled by that submit, are given back if the user cancels.</param>
    /// <param name="useQuitBtn">Adds the quit button of the exercise scene.</param>
    public void ShowPopup(string message, WarningColor warningColor, string continueText = "Continue", string cancelText = "No", bool showTopClose = false, bool showCloseBtn = true, PopupManager parentPopup = null, bool useQuitBtn = false)
    {
        base.ShowPopup();
        // Drawn over the popups beside it, and the one that takes Enter.
        transform.SetAsLastSibling();

        _parentPopup = parentPopup;

        MessageText.text = message;
        SetButtonText(SubmitButton, continueText);
        SetButtonText(CancelBtn, cancelText);

        if (WarningIcon != null)
        {
            WarningIcon.gameObject.SetActive(warningColor != WarningColor.Hidden);
            WarningIcon.color = (warningColor == WarningColor.Red) ? RedWarningColor : YellowWarningColor;
        }

        if (CancelBtn != null)
        {
            CancelBtn.gameObject.SetActive(!showTopClose);
        }

        if (TopCloseBtn != null)
        {
            TopCloseBtn.gameObject.SetActive(showTopClose);
        }

        if (BackgroundFade != null)
        {
            BackgroundFade.SetActive(showCloseBtn);
        }

        if (QuitBtn != null)
        {
            QuitBtn.gameObject.SetActive(useQuitBtn);
        }
    }

    public override void Submit()
    {
        HidePopup();
        OnContinue.Invoke();
    }

    public override void CancelFlow(bool isResetFields = true)
    {
        HidePopup(isResetFields);

        if (_parentPopup != null)
        {
            _parentPopup.PostSubmit();
        }

        OnCancel.Invoke();
    }

    /// <summary>
    /// The fade goes first, so it is not counted as a popup still open under the parent.
    /// </summary>
    public override void HidePopup(bool isResetFields = true)
    {
        if (BackgroundFade != null)
        {
            BackgroundFade.SetActive(false);
        }

        base.HidePopup(isResetFields);
    }

    private void SetButtonText(Button button, string text)
    {
        if (button == null)
        {
            return;
        }

        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            label.text = text;
        }
    }
}
