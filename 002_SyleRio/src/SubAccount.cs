/*
 * Drives one sub-account row: Init stores the loader and blocker objects shared with the page and
 * sets the numbered label. RefreshData then fills the email, rewires the two buttons for the given
 * status and applies that status's look through SetStatusStyle. Each button handler shows the
 * loader and starts a DataEditManager coroutine keyed by the email text. The coroutine's callback
 * hides the loader again. After every success except a resend, the handler calls RefreshData again
 * with locally built data, so the row moves to its new status without a refetch.
 */
using System;
using TMPro;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.Networking;

public class SubAccount : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _label;
    [SerializeField] private TMP_InputField _email;
    [SerializeField] private Image _statusImage;
    [SerializeField] private TMP_Text _statusText;
    [SerializeField] private Button _buttonOne;
    [SerializeField] private TMP_Text _buttonOneText;
    [SerializeField] private Button _buttonTwo;
    [SerializeField] private TMP_Text _buttonTwoText;
    [SerializeField] private TMP_Text _cancelText;

    [Header("Status")]
    [SerializeField] private Color _statusColorActive = new Color(0.15f, 0.80f, 0.45f, 1f);
    [SerializeField] private Color _statusColorPending = new Color(1f, 0.86f, 0.6f, 1f);
    [SerializeField] private Color _statusColorAvailable = new Color(1f, 1f, 1f, 0.85f);
    [SerializeField] private Sprite _statusSpriteActive;
    [SerializeField] private Sprite _statusSpritePending;
    [SerializeField] private Sprite _statusSpriteAvailable;

    /// <summary>
    /// These objects are not owned by this row: every row built by the page receives the same
    /// loader and blocker, so ToggleLoader needs Init to have run first.
    /// </summary>
    private GameObject _loader;
    private GameObject _blocker;

    /// <summary>
    /// The index is shown as given, so the page passes 1-based numbers; subAccount must be non-null
    /// for the Active status, because that branch reads IsAutoRenew.
    /// </summary>
    public void Init(int index, SubAccountStatus status, SubAccountData subAccount, GameObject loader, GameObject blocker)
    {
        _loader = loader;
        _blocker = blocker;

        _label.text = $"User {index}";
        RefreshData(status, subAccount);
    }

    private void RefreshData(SubAccountStatus status, SubAccountData subAccount)
    {
        // Null data leaves the field empty; this happens for Available rows and after a cancelled
        // invitation.
        _email.text = subAccount?.Email ?? "";

        // Clears handlers added by earlier RefreshData calls on the same buttons; without this,
        // each status change would stack another handler and one click would send several
        // requests.
        _buttonOne.onClick.RemoveAllListeners();
        _buttonTwo.onClick.RemoveAllListeners();

        // The Active branch sets the cancel-date line's visibility itself in both cases, because
        // SetStatusStyle leaves it untouched for Active.
        if (status == SubAccountStatus.Active)
        {
            if (subAccount.IsAutoRenew)
            {
                _buttonOneText.text = "Cancel auto-renew";
                _cancelText.gameObject.SetActive(false);
                _buttonOne.onClick.AddListener(() => SetAutoRenew(false));
            }
            else
            {
                // The renewal day of the month comes from the main account's creation date, not
                // from the sub-account.
                var createdOn = Singleton<DataManager>.Instance.AllUserInfo.Data.CreatedOn.ToDateTimeAPI();
                // The offset passed is 0 while today's day of month is on or before the creation
                // day, and 1 after it: created on the 15th, today the 10th gives 0, today the 20th
                // gives 1.
                var renewDate = DateTime.Today.GetDateFromTargetDay(createdOn.Day, DateTime.Today.Day <= createdOn.Day ? 0 : 1);
                // The "MMMM d" format prints the full month name and the day, such as "March 15",
                // in the current culture.
                _cancelText.text = $"Will be disabled on {renewDate.ToString("MMMM d")}";
                _buttonOneText.text = "Enable auto-renew";
                _cancelText.gameObject.SetActive(true);
                _buttonOne.onClick.AddListener(() => SetAutoRenew(true));
            }
        }
        else if (status == SubAccountStatus.Pending)
        {
            // Pending is the only status that wires the second button.
            _buttonOne.onClick.AddListener(CancelInvitation);
            _buttonTwo.onClick.AddListener(ResendInvitation);
        }
        else if (status == SubAccountStatus.Available)
        {
            _buttonOne.onClick.AddListener(InviteUser);
        }

        SetStatusStyle(status);
    }

    private void InviteUser()
    {
        // Invalid input returns before the loader is shown, so no request is made and the row
        // stays editable.
        if (!ValidationUtils.ValidateEmail(_email.text))
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a valid email");
            return;
        }

        ToggleLoader(true);

        // The first callback receives whether the email relinked an existing account; the second
        // receives the rejected emails, or null for any other failure.
        StartCoroutine(Singleton<DataEditManager>.Instance.InviteSubAccount(_email.text, (isRelinked) =>
        {
            ToggleLoader(false);

            if (isRelinked)
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The account has been reactivated.");
                // A relinked account is shown as Active with auto-renew on, built locally from the
                // typed email rather than fetched.
                RefreshData(SubAccountStatus.Active, new SubAccountData { Email = _email.text, IsAutoRenew = true });
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The invitation has been sent.");
                RefreshData(SubAccountStatus.Pending, new SubAccountData { Email = _email.text, IsAutoRenew = true });
            }
        },
        (invalidEmails) =>
        {
            ToggleLoader(false);

            if (invalidEmails != null)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "The email is already in use.");
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
            }
        }));
    }

    private void SetAutoRenew(bool value)
    {
        ToggleLoader(true);

        // On success the row is redrawn as Active with IsAutoRenew equal to value, which flips the
        // button text and the cancel-date line; on failure the row is left unchanged.
        StartCoroutine(Singleton<DataEditManager>.Instance.SetSubAccountAutoRenew(_email.text, value, (isSuccess) =>
        {
            ToggleLoader(false);

            if (isSuccess)
            {
                if (value)
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The user will auto-renew.");
                    RefreshData(SubAccountStatus.Active, new SubAccountData { Email = _email.text, IsAutoRenew = true });
                }
                else
                { 
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The user will not auto-renew.");
                    RefreshData(SubAccountStatus.Active, new SubAccountData { Email = _email.text, IsAutoRenew = false });
                }
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
            }
        }));
    }

    private void ResendInvitation()
    {
        ToggleLoader(true);

        // A successful resend leaves the row as it is, so the status stays Pending.
        StartCoroutine(Singleton<DataEditManager>.Instance.ResendSubAccountInvitation(_email.text, (isSuccess) =>
        {
            ToggleLoader(false);

            if (isSuccess)
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The invitation has been sent.");
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
            }
        }));
    }

    private void CancelInvitation()
    {
        ToggleLoader(true);

        StartCoroutine(Singleton<DataEditManager>.Instance.DeleteSubAccountInvitation(_email.text, (isSuccess) =>
        {
            ToggleLoader(false);

            if (isSuccess)
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The invitation has cancelled.");
                // Null data is allowed here because the Available branch of RefreshData never
                // reads it; the email field is cleared and made editable again.
                RefreshData(SubAccountStatus.Available, null);
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
            }
        }));
    }

    /// <summary>
    /// Only Available leaves the email field editable, and InviteUser reads the address from that
    /// field; the other statuses lock it to the stored email.
    /// </summary>
    private void SetStatusStyle(SubAccountStatus status)
    {
        if (status == SubAccountStatus.Active)
        {
            _email.interactable = false;

            _buttonOne.gameObject.SetActive(true);
            _buttonTwo.gameObject.SetActive(false);

            _statusImage.sprite = _statusSpriteActive;
            _statusImage.color = _statusColorActive;
            _statusText.text = "Active";
            _statusText.color = _statusColorActive;
        }
        else if (status == SubAccountStatus.Pending)
        {
            _email.interactable = false;

            _buttonOne.gameObject.SetActive(true);
            _buttonTwo.gameObject.SetActive(true);
            _cancelText.gameObject.SetActive(false);

            _buttonOneText.text = "Cancel Invitation";
            _buttonTwoText.text = "Resend Invitation";

            _statusImage.sprite = _statusSpritePending;
            _statusImage.color = _statusColorPending;
            _statusText.text = "Pending";
            _statusText.color = _statusColorPending;
        }
        else if (status == SubAccountStatus.Available)
        {
            _email.interactable = true;

            _buttonOne.gameObject.SetActive(true);
            _buttonTwo.gameObject.SetActive(false);
            _cancelText.gameObject.SetActive(false);

            // Button two is hidden for this status, so only the first button's text needs setting.
            _buttonOneText.text = "Send Invitation";

            _statusImage.sprite = _statusSpriteAvailable;
            _statusImage.color = _statusColorAvailable;
            _statusText.text = "Available";
            _statusText.color = _statusColorAvailable;
        }
    }

    /// <summary>
    /// Shows or hides the shared loader and blocker together; each handler turns them on before
    /// starting its coroutine and turns them off as the first step of every callback.
    /// </summary>
    private void ToggleLoader(bool isLoading)
    {
        _loader.SetActive(isLoading);
        _blocker.SetActive(isLoading);
    }
}
