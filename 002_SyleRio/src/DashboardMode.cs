/*
 * Switches a dashboard between Standard and Lite layouts by turning configured objects and
 * behaviours on or off per mode. Start asks the subclass for the stored mode. If last_login is
 * blank, no mode is stored and a popup is set, the user picks a mode in the popup and the choice
 * is saved. Otherwise the stored mode is applied, with Standard as the fallback, and nothing is
 * saved. After that, the two toggles drive later switches and save them. Subclasses supply how the
 * preference is read and saved, the return to a home page, and an optional per-object filter.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public abstract class DashboardMode : MonoBehaviour
{
	public enum Mode
	{
		None,
		Standard,
		Lite
	}

	[Header("Setup")]
	[SerializeField] protected TabSelector _tabSelector;
	[SerializeField] protected PopupDashboardMode _dashboardModePopup;

	[Header("Standard")]
	[SerializeField] private GameObject[] _standardObjects = new GameObject[0];
	[SerializeField] private Behaviour[] _standardScripts = new Behaviour[0];
	[SerializeField] private Toggle _standardToggle;

	[Header("Lite")]
	[SerializeField] private GameObject[] _liteObjects = new GameObject[0];
	[SerializeField] private Behaviour[] _liteScripts = new Behaviour[0];
	[SerializeField] private GameObject[] _liteUnsupportedPages = new GameObject[0];
	[SerializeField] private Toggle _liteToggle;

	/// <summary>
	/// Starts as None, so the first switch to Standard or Lite always applies the object states. A
	/// repeat call with the same mode stops after raising the events.
	/// </summary>
	private Mode _currentMode;

	public Action OnInitialModeSelect
	{
		get; set;
	}

	public event Action<Mode> OnModeSelect;

	protected virtual void Start()
	{
		Mode assignedMode = GetDashboardMode();

		// The popup path needs all three conditions. For example, a user with a last_login value
		// but no stored mode skips the popup and gets Standard.
		if(string.IsNullOrWhiteSpace(Singleton<DataManager>.Instance.UserAuthData.last_login) && assignedMode == Mode.None && _dashboardModePopup != null)
		{
			_dashboardModePopup.ShowPopup((selectedMode) =>
			{
				SwitchMode(selectedMode, true, true);
			});
		}
		else
		{
			if(assignedMode == Mode.None)
			{
				assignedMode = Mode.Standard;
			}

			SwitchMode(assignedMode, true, false);
		}
		
		// Listeners are added after the initial switch, and the toggles were set without notify,
		// so setup does not re-enter SwitchMode. Only the toggle turning on switches; the other
		// one turning off is ignored.
		_standardToggle.onValueChanged.AddListener((isOn) => { if(isOn) SwitchMode(Mode.Standard, false, true); });
		_liteToggle.onValueChanged.AddListener((isOn) => { if(isOn) SwitchMode(Mode.Lite, false, true); });
	}

	protected virtual void SwitchMode(Mode mode, bool isInitialSetup, bool isUpdatePreference)
	{
		if(isUpdatePreference)
		{
			UpdatePreference(mode);
		}

		if(isInitialSetup)
		{
			SetTogglesWithoutNotify(mode);
			OnInitialModeSelect?.Invoke();
		}

        // Raised on every call, even when the mode is unchanged and the loops below are skipped.
        OnModeSelect?.Invoke(mode);

		if(mode == _currentMode)
		{
			return;
		}

		_currentMode = mode;

        // Each list is active only in its own mode and only when ToggleObjectsConditions accepts
        // the object's name. A None mode turns all four lists off.
        foreach(var o in _standardObjects)
        {
            o.SetActive(mode == Mode.Standard && ToggleObjectsConditions(mode, o.name));
        }

        foreach(var s in _standardScripts)
        {
            s.enabled = mode == Mode.Standard && ToggleObjectsConditions(mode, s.name);
        }

        foreach (var o in _liteObjects)
        {
            o.SetActive(mode == Mode.Lite && ToggleObjectsConditions(mode, o.name));
        }

        foreach(var s in _liteScripts)
        {
            s.enabled = mode == Mode.Lite && ToggleObjectsConditions(mode, s.name);
        }

        // SwitchToHomePage is called once for each unsupported page that is active, so two active
        // pages call it twice.
        if(mode == Mode.Lite)
        {
            foreach(var page in _liteUnsupportedPages)
            {
                if(page.activeInHierarchy)
                {
                    SwitchToHomePage();
                }
            }
        }
    }

	private void SetTogglesWithoutNotify(Mode mode)
	{
		// None checks the Standard toggle, matching Standard as the fallback mode.
		_standardToggle.SetIsOnWithoutNotify(mode == Mode.Standard || mode == Mode.None);
		_liteToggle.SetIsOnWithoutNotify(mode == Mode.Lite);
	}

	public void ClearPreference()
	{
        // The callback blanks last_login and reloads the active scene whatever isSuccess is, so
        // the reloaded Start can take the popup path again.
        UpdatePreference(Mode.None, (isSuccess) =>
        {
            Singleton<DataManager>.Instance.UserAuthData.last_login = "";
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
        });
    }

	protected abstract Mode GetDashboardMode();

	protected abstract void UpdatePreference(Mode mode, Action<bool> callback = null);

    protected abstract void SwitchToHomePage();

	/// <summary>
	/// Accepts every object by default; overrides can filter objects by name.
	/// </summary>
	protected virtual bool ToggleObjectsConditions(Mode mode, string objectName)
    {
        return true;
    }
}
