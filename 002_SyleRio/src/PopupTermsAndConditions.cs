/*
 * Shows the terms text loaded from a configured address and records acceptance. ShowPopup opens
 * the popup, then loads the text and, once it arrives, enables the submit button and resizes the
 * scroll area. Submit tells the server the terms were accepted and sets the local flag, while
 * CancelFlow logs a regular user out or takes an organization admin back to their dashboard.
 */
using System;
using UnityEngine;

/// <summary>
/// This class handles the T&C popup (using the "Inherited Class" method)
/// </summary>
[RequireComponent(typeof(LogoutHelper))]
public class PopupTermsAndConditions : PopupManager
{
	[SerializeField] private string _termsAndConditionsURL = "https://terms-cdn.example/terms.txt";
	[SerializeField] private TMPro.TextMeshProUGUI _termsAndConditions = null;
	[SerializeField] private GameObject _loadingIcon = null;

	public override void ShowPopup()
	{
		base.ShowPopup();
		Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<string>(_termsAndConditionsURL, (string response) =>
		{
			_termsAndConditions.text = response;
			SubmitButton.interactable = true;
			_loadingIcon.SetActive(false);
			_popupScrollScaler.RefreshPopupScrollSize();
		}, (UnityEngine.Networking.UnityWebRequest req) =>
		{
			_loadingIcon.SetActive(false);
		}, false, true));
	}

	public override void Submit()
	{
		StartCoroutine(Singleton<DataEditManager>.Instance.AcceptTermsAndConditions((bool success) =>
		{
			if (!success)
			{
				Debug.LogError("Error accept terms and conditions on server");
			}
			// The local flag is set and the popup closed whether or not the server call succeeded;
			// a failure is only logged.
			Singleton<DataManager>.Instance.AllUserInfo.Data.bAcceptedTerms = true;
			HidePopup();

			PostSubmit();
		}));
	}

	public override void CancelFlow(bool isResetFields = true)
	{
		// Logout if a regular user
		if (Singleton<DataManager>.Instance.AdminUserAuthData == null)
		{
			GetComponent<LogoutHelper>().Logout();
		}
		// Return to the organization dashboard if an organization admin
		else
		{
			Singleton<DataManager>.Instance.LoadSceneAsync("OrganizationDashBoardScene", (Action activateScene) =>
			{
				StartCoroutine(Singleton<DataManager>.Instance.FetchUserData(false, () =>
				{
					// The dashboard scene is activated only after the user data fetch completes.
					activateScene.Invoke();
				}, null));
			});
		}
	}
}
