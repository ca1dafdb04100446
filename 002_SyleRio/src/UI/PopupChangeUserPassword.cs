using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An admin gives an org user a new password: a one-time password shown here to pass on, or, for
/// a user with an e-mail, a new password sent to that address.
/// </summary>
public class PopupChangeUserPassword : PopupManager
{
    [Header("Password")]
    [SerializeField] private Button _generateOTPButton;
    [SerializeField] private Button _sendByEmailButton;
    [SerializeField] private GameObject _otpSection;
    [SerializeField] private TMP_Text _otpText;
    [SerializeField] private GameObject _loadingIcon;

    private string _userInstance;

    public override void Awake()
    {
        base.Awake();

        _generateOTPButton.onClick.AddListener(GenerateOTP);
        _sendByEmailButton.onClick.AddListener(SendNewPasswordByEmail);
    }

    public void ShowPopup(string userInstance, bool hasEmail)
    {
        _userInstance = userInstance;
        base.ShowPopup();
        ResetFields();

        // Without an e-mail only the one-time password is possible.
        _sendByEmailButton.gameObject.SetActive(hasEmail);
    }

    private void GenerateOTP()
    {
        SetLoading(true);
        StartCoroutine(Singleton<DataEditManager>.Instance.GenerateOTP(_userInstance, (bool isSuccess, string otp) =>
        {
            SetLoading(false);
            if (isSuccess)
            {
                _otpText.text = otp;
                _otpSection.SetActive(true);
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "The one-time password could not be generated", 8f);
            }
        }));
    }

    private void SendNewPasswordByEmail()
    {
        SetLoading(true);
        StartCoroutine(Singleton<DataEditManager>.Instance.SendNewPasswordByEmail(_userInstance, (bool isSuccess, string message) =>
        {
            SetLoading(false);
            if (isSuccess)
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "A new password has been sent to the user's email", 8f);
                HidePopup();
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "The new password could not be sent", 8f);
            }
        }));
    }

    private void SetLoading(bool isLoading)
    {
        if (_loadingIcon != null)
        {
            _loadingIcon.SetActive(isLoading);
        }

        _generateOTPButton.interactable = !isLoading;
        _sendByEmailButton.interactable = !isLoading;
    }

    /// <summary>
    /// A one-time password is never left on screen for the next user.
    /// </summary>
    public override void ResetFields()
    {
        base.ResetFields();

        _otpText.text = "";
        _otpSection.SetActive(false);
        SetLoading(false);
    }
}
