using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Checks for an open connection to the ping service (return "pong").
/// Use this to parent visible notifications without constructing specifics.
/// </summary>
public class InternetConnectionCheck : MonoBehaviour
{
	/// <summary>
	/// Polls the ping endpoint forever. It checks every 5 s while online and every 3 s while
	/// offline, so a reconnect is noticed sooner.
	/// </summary>
	[Header("Intervals in seconds")]
	[SerializeField] private float _checkRefreshRateOnline = 5f;
	[SerializeField] private float _checkRefreshRateOffline = 3f;

	// Timeout counters are not counted while device is offline
	[SerializeField] private int _pingTimeout = 5;

	// The parent for the notification to display when offline
	[SerializeField] private GameObject _popup;

	private DataManager _dataManager;

	public bool IsForceHide { get; set; } = false;

	private void Start()
	{
		_dataManager = Singleton<DataManager>.Instance;

		// Set to default hidden state
		_popup.SetActive(false);

		// Do not use in non-connected configurations
		if (_dataManager.UseConfigType == DataManager.ConfigType.Local
			|| _dataManager.UseConfigType == DataManager.ConfigType.Offline)
		{
			return;
		}

		StartCoroutine(CheckInternetAvailability());
	}

	private IEnumerator CheckInternetAvailability()
	{
		while (true)
		{
			UnityWebRequest request = UnityWebRequest.Get("https://ping.service.example");
			// UnityWebRequest.timeout is in whole seconds.
			request.timeout = _pingTimeout;

			yield return request.SendWebRequest();

			// Only show a pop-up to allow offline gaming
			// unless critical auth steps are blocked entirely
			var isPingSuccessful = request.downloadHandler.text == "pong";

			// IsForceHide is read on every poll, so setting it takes effect on the next check, not
			// at once.
			if (IsForceHide)
			{
				_popup.SetActive(false);
			}
			else
			{
				_popup.SetActive(!isPingSuccessful);
			}

			if (!isPingSuccessful)
			{
				Debug.Log("WARNING: Failed to ping service");
			}

			// Refresh check rate per connection status
			yield return new WaitForSeconds(isPingSuccessful ? _checkRefreshRateOnline : _checkRefreshRateOffline);
		}
	}
}
