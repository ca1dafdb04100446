using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This class handles the cancel subscription popup (using the "Inherited Class" method)
/// </summary>
public class PopupSubscriptionCancellation : PopupManager
{
	public GameObject ContentPage1 = null;
	public GameObject ContentPage2 = null;
	public Button NextPageBtn = null;
	public Button SubmitBtn = null;
	public Button BackBtn = null;
	public ToggleGroup ToggleGroup = null;
	public InputField Feedback = null;
	public GameObject Loader = null;

	private System.Action<bool> _onSubmit = null;

	public override void Submit()
	{
		// Submit and Back stay locked until the request returns, so a second cancel request can't
		// be sent while one is pending.
		Loader.SetActive(true);
		SubmitBtn.interactable = false;
		BackBtn.interactable = false;

		// Get reason from selected toggle
		string reason = "";
		// The reason is read from the label of the selected toggle; if none is on, an empty reason
		// is sent. If more than one is on, the last one in the hierarchy wins.
		foreach (Transform trans in ToggleGroup.transform)
		{
			Toggle toggle = trans.GetComponent<Toggle>();
			if (toggle != null)
			{
				if (toggle.isOn)
				{
					reason = toggle.transform.Find("Label").GetComponent<TMPro.TextMeshProUGUI>().text;
				}
			}
		}

		StartCoroutine(Singleton<DataEditManager>.Instance.SetLicenseStatus(false, reason, Feedback.text, isSuccess =>
		{
			Loader.SetActive(false);
			SubmitBtn.interactable = true;
			BackBtn.interactable = true;
			// The callback runs before the popup hides, for both success and failure.
			_onSubmit?.Invoke(isSuccess);
			HidePopup();
		}));
	}

	/// <summary>
	/// Shows the popup
	/// </summary>
	/// <param name="onSubmit">The callback after the user has submitted the cancel request. True if success.</param>
	public void ShowPopup(System.Action<bool> onSubmit)
	{
		base.ShowPopup();
		// The reset runs after the base show, so each opening starts on page 1 with no reason
		// chosen and an empty comment.
		ResetToDefault();
		_onSubmit = onSubmit;
	}

	public void ResetToDefault()
	{
		Loader.SetActive(false);
		Feedback.text = "";
		ToggleGroup.SetAllTogglesOff();
		SubmitBtn.interactable = true;
		BackBtn.interactable = true;
		SwitchToPage(1);
	}

	/// <summary>
	/// When a toggle is switched in the toggle group, the next button can be enabled if one is on
	/// </summary>
	public void OnToggleSwitched(bool status)
	{
		// Next is enabled only while a reason is selected.
		NextPageBtn.interactable = ToggleGroup.AnyTogglesOn();
	}

	/// <summary>
	/// Switches to the specific page number that is passed in
	/// </summary>
	public void SwitchToPage(int page)
	{
		ContentPage1.SetActive(page == 1);
		ContentPage2.SetActive(page == 2);

		// Disabled unless triggered by OnToggleSwitched
		NextPageBtn.interactable = ToggleGroup.AnyTogglesOn();
	}
}
