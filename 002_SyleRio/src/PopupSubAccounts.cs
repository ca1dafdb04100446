using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This class handles the sub accounts popup (using the "Inherited Class" method)
/// </summary>
public class PopupSubAccounts : PopupManager
{
	[Header("Setup")]
	[SerializeField] private TMP_Text _title = null;
	[SerializeField] private TMP_Text _description = null;
	[SerializeField] private Transform _subAccountFieldsContainer = null;
	[SerializeField] private GameObject _subAccountFieldPrefab = null;
	[SerializeField] private Button _buttonLater = null;
	[SerializeField] private PopupConfirm _popupConfirm = null;
	[SerializeField] private TabNavigation _tabNavigation = null;

	private List<SubAccountField> _subAccountFields = null;

	public override void Start()
	{
		// Routed through CancelFlow so the "Later" button asks for confirmation instead of closing
		// the popup straight away.
		_buttonLater.onClick.AddListener(() => CancelFlow());
	}

	public override void CancelFlow(bool isResetFields = true)
	{
		_popupConfirm.ShowPopup("Are you sure you want to send the invitations later?", WarningColor.Hidden, "YES", "No", false, true, null, false);
		// Clears earlier listeners, so repeated cancels never stack more than one HidePopup on the
		// shared confirm popup.
		_popupConfirm.OnContinue.RemoveAllListeners();
		_popupConfirm.OnContinue.AddListener(() => HidePopup());
	}

	public override void HidePopup(bool isResetFields = true)
	{
		// Every close path ends here, including the success path of Submit, so the reminder is
		// marked as seen whether or not invitations were sent.
		base.HidePopup(isResetFields);

		// Mark as seen so we can hide the dropdown arrow
		Singleton<DataManager>.Instance.RunCoroutine(Singleton<DataEditManager>.Instance.SetSubAccountReminderAsSeen());
	}

	/// <summary>
	/// Shows the popup with the correct elements visible depending on the scenario
	/// </summary>
	/// <param name="unassignedAccounts">The number of new unassigned accounts that need to be created</param>
	/// <param name="isFirstSetup">True if this is the user's first time setting up their family pack account</param>
	public void ShowPopup(int unassignedAccounts, bool isFirstSetup)
	{
		_title.text = (isFirstSetup) ? "Get Your Family Set-Up" : "You Have Unassigned Licenses!";

		// Singular wording applies only to exactly one account; zero reads as "0 other users".
		string numUsersText = (unassignedAccounts == 1) ? "1 other user" : unassignedAccounts + " other users";
		_description.text = "With the Family Pack you can invite " + numUsersText + " to train.";

		// Replenish all fields, since a user might have a new limit now
		_subAccountFieldsContainer.ClearAllChildren();
		_tabNavigation.selectables.Clear();
		// One field per unassigned account, each given its index; with zero accounts the popup
		// shows only the submit button in the tab order.
		_subAccountFields = new List<SubAccountField>();
		for (int i = 0; i < unassignedAccounts; i++)
		{
			SubAccountField field = Instantiate(_subAccountFieldPrefab, _subAccountFieldsContainer).GetComponent<SubAccountField>();
			field.Init(i);
			_subAccountFields.Add(field);
			// Fields are added to the tab order in creation order, and the submit button is added
			// last so tabbing ends on it.
			_tabNavigation.selectables.Add(field.EmailInput);
		}
		_tabNavigation.selectables.Add(SubmitButton);

		Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(_subAccountFieldsContainer);
		base.ShowPopup();
	}

	public override void Submit()
	{
		// Validate there is at least one email field that is non-empty and valid.
		List<string> emails = new List<string>();
		// Blank fields are skipped, but a single malformed address stops the whole submit, so no
		// partial list is ever sent.
		for (int i = 0; i < _subAccountFields.Count; i++)
		{
			string email = _subAccountFields[i].EmailInput.text.Trim();
			if (!string.IsNullOrWhiteSpace(email))
			{
				if (ValidationUtils.ValidateEmail(email))
				{
					emails.Add(email);
				}
				else
				{
					NotificationsManager.ShowNotification(NotificationType.ERROR, "One or more emails are invalid");
					PostSubmit();
					return;
				}
			}
		}
		if (emails.Count == 0)
		{
			NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter one or more emails");
			PostSubmit();
			return;
		}

		// If we have valid email(s) then continue to send request
		StartCoroutine(Singleton<DataEditManager>.Instance.InviteSubAccounts(emails, (bool isRelinked) =>
		{
			PostSubmit();
			NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The invitation(s) have been sent.");

			// Move all emails to pending. The "unassigned" count will refresh on next dashboard load
			for (int i = 0; i < emails.Count; i++)
			{
				// The local copy is updated by hand: each sent address becomes a pending entry and
				// the unassigned count drops by the number sent, for example 3 free minus 2 sent
				// leaves 1.
				Singleton<DataManager>.Instance.AllUserInfo.Data.SubAccountInfo.Pending.Add(new SubAccountData { Email = emails[i], IsAutoRenew = true });
			}
			Singleton<DataManager>.Instance.AllUserInfo.Data.SubAccountInfo.UnassignedAccounts -= emails.Count;

			HidePopup();
		}, (string[] invalidEmails) =>
		{
			PostSubmit();

			// Display the emails that are already registered to a user
			if (invalidEmails != null)
			{
				string errorMessage = string.Join(", ", invalidEmails);
				NotificationsManager.ShowNotification(NotificationType.ERROR, "The following email(s) are already in use: " + errorMessage);
			}
			// Otherwise, display an error notification
			else
			{
				NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
			}
		}));
	}
}
