/*
 * Shows a leaderboard fetched from the server in a panel beside a graph, and the panel can be
 * expanded, collapsed or hidden. Init wires the buttons and tabs once, restores the last period
 * tab from a text file, and triggers the first LoadRows. LoadRows requests rows for the selected
 * type and period, and DisplayRows fills the fixed row objects. Tab selections write back to the
 * same file and fetch again, and a request counter drops stale responses. Expand, Collapse and
 * Hide each run ToggleView, which covers the panel and graph with overlays, swaps the views,
 * animates the layout width and then fades the overlays out.
 */
using System;
using System.IO;
using ChartAndGraph;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

public class Leaderboard : MonoBehaviour
{
    public enum State
	{
        Collapsed,
        Expanded
	}

    /// <summary>
    /// Pairs a tab with the key sent to the server as type or period; period keys are also matched
    /// against the period the server returns.
    /// </summary>
    [Serializable]
	private class TabKeyItem
	{
		public string Key;
		public TabActionItem TabItem;
	}

	[Header("Tabs")]
	[SerializeField] private TabKeyItem[] _typeTabs;
	/// <summary>
	/// Order matters: Init maps the saved period to indices 0 to 3, and the first tab's parent must
	/// hold the TabActionManager shared by all period tabs.
	/// </summary>
	[SerializeField] private TabKeyItem[] _periodTabs;

	[Header("Table")]
	[SerializeField] private LeaderboardRow[] _leaderboardRows;
	[SerializeField] private GameObject _table;
	[SerializeField] private GameObject _headerScore;
	[SerializeField] private GameObject _headerDifficulty;
	[SerializeField] private GameObject _emptyTable;
	[SerializeField] private GameObject _loader;
	[SerializeField] private LayoutElement _layoutElement;
	[SerializeField] private CanvasGroup _leaderboardOverlay;

	[Header("Collapse and Expand Prefab")]
	[SerializeField] private float _animationDuration = .15f;
	[SerializeField] private float _expandWidth = 515f;
	[SerializeField] private float _collapseWidth = 60f;
	[SerializeField] private GameObject _expandedView;
	[SerializeField] private GameObject _collapsedView;
	[SerializeField] private Button _expandButton;
	[SerializeField] private Button _collapseButton;
	[SerializeField] private GameObject _collapsedArrow;
	[SerializeField] private GameObject _collapsedLock;
	/// <summary>
	/// Maximum point size applied to the graph while the leaderboard is expanded; collapsing or
	/// hiding restores the graph component's own MaxPointSize.
	/// </summary>
	[SerializeField] private double _graphMaxPointSizeSmall = 14;

	[Header("Collapse and Expand Scene")]
	[SerializeField] private GameObject[] _expandObjectsToToggle;
	[SerializeField] private GameObject _collapsedOnboarding;
	[SerializeField] private CanvasGroup _dashboardOverlay;
	[SerializeField] private GraphChart _graphChart;
	[SerializeField] private CanvasGroup _graphCanvasGroup;

	private bool _isInitialized;
	/// <summary>
	/// Incremented by every LoadRows call; each response compares its captured value with this one
	/// to discard results from superseded requests.
	/// </summary>
	private int _totalRequestCount;
	private string _selectedType;
	private string _selectedPeriod;
	private PopulateGraphSession _populateGraphSession;

	private string _saveSelectionPath;
	/// <summary>
	/// Set when a first-available load moves the period selection, so the next period tab selection
	/// only records the key and neither saves it nor fetches again.
	/// </summary>
	private bool _skipPeriodChangeFetch;

	private void Start()
	{
		// Expand, Collapse and Hide may run Init before Start does.
		if (!_isInitialized)
		{
			Init();
		}
	}

	private void Init()
	{
		// Set first, so no later caller runs Init again, even when the early return below leaves
		// tabs and buttons unwired.
		_isInitialized = true;

		_leaderboardOverlay.alpha = 1f;

		var sessionsData = Singleton<DataManager>.Instance.SessionsData;

		// Empty leaderboard has to be explained
		if (sessionsData.Sessions.Length < 3)
		{
			// With fewer than three sessions the collapsed view shows a lock instead of the arrow,
			// and nothing else is wired or loaded, so the expand and collapse buttons get no
			// listeners.
			_collapsedArrow.SetActive(false);
			_collapsedLock.SetActive(true);

			return;
		}

		// Init view buttons

		_collapseButton.onClick.AddListener(() => { Collapse(true, true); });
		_expandButton.onClick.AddListener(() => { Expand(true, true); });

		// Init tabs
		foreach (var typeTab in _typeTabs)
		{
			// Each closure captures its own tab, so selecting it sets that tab's key as the type
			// and reloads with the current period.
			typeTab.TabItem.OnSelectEvent = () =>
			{
				_selectedType = typeTab.Key;
				LoadRows();
			};
		}

		// All period tabs point at the manager on the first tab's parent, which later handles
		// deselecting and SetSelectedIndex for the whole group.
		var periodTabManager = _periodTabs[0].TabItem.transform.parent.GetComponent<TabActionManager>();
		foreach (var periodTab in _periodTabs)
		{
			periodTab.TabItem.TabActionManager = periodTabManager;
			periodTab.TabItem.OnSelectEvent = () =>
			{
				_selectedPeriod = periodTab.Key;

				if (_skipPeriodChangeFetch)
				{
					// When no rows in current period, replace false action
					_skipPeriodChangeFetch = false;
					return;
				}

				// The closure reads _saveSelectionPath when it runs, after Init has assigned it
				// below; only period changes that reach this line are persisted.
				File.WriteAllText(_saveSelectionPath, _selectedPeriod);

				LoadRows();
			};
		}

		// To help the player find something, store last open tab and select it again
		_saveSelectionPath = Application.persistentDataPath + "/LeaderboardState.txt";

		// Fall back to default month tab
		var loadedIndex = 1;
		// A missing or blank file keeps index 1, and any unrecognised text also falls back to 1.
		if (File.Exists(_saveSelectionPath))
		{
			var loadedSelection = File.ReadAllText(_saveSelectionPath);
			if (!string.IsNullOrWhiteSpace(loadedSelection))
			{
				// Use lower case
				// Compare lookup for last selected tab
				switch (loadedSelection.ToLower())
				{
					case "week":
						loadedIndex = 0;
						break;
					case "year":
						loadedIndex = 2;
						break;
					case "alltime":
						loadedIndex = 3;
						break;
					default:
						loadedIndex = 1;
						break;
				}
			}
		}

		// Select starting category
		_selectedType = _typeTabs[0].Key;
		_selectedPeriod = _periodTabs[loadedIndex].Key;

		// Visually deselect performance_week (default type) and then set datset
		_periodTabs[loadedIndex].TabItem.TabActionManager.DeselectActiveTab();
		// Passing true asks the server for the first period that has data; the response then moves
		// the selected period tab and sets the skip flag.
		LoadRows(true);
	}

	private void LoadRows(bool selectFirstAvailable = false)
	{
		// The loader stays visible until the success or error callback hides it.
		_loader.SetActive(true);

		// Race condition guard
		var currentRequest = ++_totalRequestCount;
		// Captured so callbacks that arrive after the active scene has changed leave the table
		// alone.
		var currentScene = SceneManager.GetActiveScene();
		Singleton<DataManager>.Instance.RunCoroutine(
			APIUtils.GET_API_Call<LeaderboardInfo>(
				Singleton<DataManager>.Instance,
				$"Enduser/GetLeaderboard&type={_selectedType}&period={_selectedPeriod}&limit={_leaderboardRows.Length}&firstAvailable={selectFirstAvailable}",
				result =>
				{
					if (currentRequest != _totalRequestCount || currentScene != SceneManager.GetActiveScene())
					{
						return;
					}

					// Unity's null check also catches a loader that has been destroyed.
					if (_loader != null)
					{
						_loader.SetActive(false);
					}

					if (selectFirstAvailable)
					{
						_skipPeriodChangeFetch = true;

						// If the returned period matches no tab key, FindIndex gives -1 and the
						// selected tab and _selectedPeriod stay as they were.
						var selectIndex = Array.FindIndex(_periodTabs, p => p.Key == result.Data.Period);
						if (selectIndex != -1)
						{
							_selectedPeriod = _periodTabs[selectIndex].Key;
							_periodTabs[selectIndex].TabItem.TabActionManager.SetSelectedIndex(selectIndex);
						}
					}

					// Rows are drawn only for a Success result; other results only hide the
					// loader.
					if (result.Result == "Success")
					{
						DisplayRows(result.Data, _selectedType);
					}
				},
				result =>
				{
					// The error path checks the scene but, unlike the success path, not the
					// request counter.
					if (_loader != null && currentScene == SceneManager.GetActiveScene())
					{
						_loader.SetActive(false);
					}
				}));
	}

	private void DisplayRows(LeaderboardData data, string type)
	{
		// Toggle columns
		_headerScore.SetActive(type == "performance");
		// Score and difficulty headers appear only for the performance type.
		_headerDifficulty.SetActive(type == "performance");

		// Toggle table or empty display state
		if (data.Values.Length > 0)
		{
			// Fill filled and empty rows
			for (var rowIndex = 0; rowIndex < _leaderboardRows.Length; rowIndex++)
			{
				// Display row data
				if (data.Values.Length > rowIndex)
				{
					// Example: with 10 rows and 3 values, rows 0 to 2 are filled and rows 3 to 9
					// get placeholders.
					var rowData = data.Values[rowIndex];

					// A value that fails to parse leaves parsedValue at 0, so it takes the plural
					// label or formats as zero.
					float.TryParse(rowData.Value, out var parsedValue);

					string score;
					string details;
					if (type == "frequency")
					{
						// Has pluralization and hover tooltip explains how units are counted
						// Pluralize for 0 and non-zero
						var countLabel = parsedValue == 1 ? "Session" : "Sessions";

						score = "<b>" + rowData.Value + "</b>   <color=#ffffffbf>" + countLabel + "</color>";
						details = "";
					}
					else if (type == "improvement")
					{
						// Has sort and symbol with tooltip explains calculation
						score = "<b>" + (parsedValue * 100).ToDecimalFormat(2) + "%</b>";
						details = "";
					}
					else
					{
						// Any type other than frequency and improvement is formatted as a score,
						// with targets and duration as details.
						score = "<b>" + parsedValue.ToDecimalFormat(2, 0, true) + "</b>";

						// Show texts
						details = rowData.Targets + "T / " + rowData.Duration + "S";
					}
					// The first and last flags let the row hide its top or bottom self-highlight
					// shadow at the edges of the table.
					_leaderboardRows[rowIndex].Init(rowData.IsSelf, rowIndex == 0, rowIndex == _leaderboardRows.Length - 1,
						rowData.Name, score, details, rowData.sNTe, rowData.dDateRun);
				}
				else
				{
					// Fill rest of rows with placeholders
					_leaderboardRows[rowIndex].Init(false, rowIndex == 0, rowIndex == _leaderboardRows.Length - 1, "---");
				}
			}

			_table.SetActive(true);
			_emptyTable.SetActive(false);
		}
		else
		{
			_table.SetActive(false);
			_emptyTable.SetActive(true);
		}
	}

	/// <summary>
	/// Only the button listeners pass isSaveState, so calls from code change the view without
	/// calling SaveLeaderboardState.
	/// </summary>
	public void Expand(bool isPlayScaleAnimation = false, bool isSaveState = false)
	{
		if (!_isInitialized)
		{
			Init();
		}

		// The action runs inside ToggleView after the overlays are raised and the graph is hidden,
		// and before the width changes.
		Singleton<DataManager>.Instance.RunCoroutine(ToggleView(_expandWidth, isPlayScaleAnimation, action: () =>
		{
			_expandedView.SetActive(true);
			_collapsedView.SetActive(false);
			ToggleGameObjects(false);

			SetGraphSize(true);

			if (_collapsedOnboarding != null)
			{
				_collapsedOnboarding.SetActive(true);
			}
		}));

		if (isSaveState)
		{
			// The state is saved right away, before the animation has finished.
			SaveLeaderboardState(State.Expanded);
		}
	}

	public void Collapse(bool isPlayScaleAnimation = false, bool isSaveState = false)
	{
		if (!_isInitialized)
		{
			Init();
		}

		Singleton<DataManager>.Instance.RunCoroutine(ToggleView(_collapseWidth, isPlayScaleAnimation, action: () =>
		{
			_expandedView.SetActive(false);
			_collapsedView.SetActive(true);
			ToggleGameObjects(true);

			SetGraphSize(false);

			if (_collapsedOnboarding != null)
			{
				_collapsedOnboarding.SetActive(true);
			}
		}));

		if (isSaveState)
		{
			SaveLeaderboardState(State.Collapsed);
		}
	}

	/// <summary>
	/// To hide is to collapse but colllapsed is still visible.
	/// </summary>
	public void Hide(bool isPlayScaleAnimation = false)
	{
		if (!_isInitialized)
		{
			Init();
		}

		// Width goes to zero, both views and the onboarding object are hidden, and nothing is
		// saved.
		Singleton<DataManager>.Instance.RunCoroutine(ToggleView(0f, isPlayScaleAnimation, action: () =>
		{
			_expandedView.SetActive(false);
			_collapsedView.SetActive(false);
			ToggleGameObjects(true);

			SetGraphSize(false);

			if (_collapsedOnboarding != null)
			{
				_collapsedOnboarding.SetActive(false);
			}
		}));
	}

	private void SetGraphSize(bool isSetSmallSize)
	{
		// The component is looked up once and then cached.
		if (_populateGraphSession == null)
		{
			_populateGraphSession = _graphChart.GetComponent<PopulateGraphSession>();
		}
		_populateGraphSession.ResizeGraph(isSetSmallSize ? _graphMaxPointSizeSmall : _populateGraphSession.MaxPointSize);
	}

	private void ToggleGameObjects(bool isActive)
	{
		for (var i = 0; i < _expandObjectsToToggle.Length; i++)
		{
			_expandObjectsToToggle[i].SetActive(isActive);
		}
	}

	/// <summary>
	/// Order: cover both panels with opaque overlays that block clicks, hide the graph, swap the
	/// views, resize, re-enable the graph, wait one frame, then fade the overlays out and unblock
	/// input.
	/// </summary>
	private System.Collections.IEnumerator ToggleView(float targetWidth, bool isPlayScaleAnimation, Action action)
	{
		var initialWidth = _layoutElement.preferredWidth;

		_leaderboardOverlay.blocksRaycasts = true;
		_dashboardOverlay.blocksRaycasts = true;
		_leaderboardOverlay.alpha = 1f;
		_dashboardOverlay.alpha = 1f;
		_graphCanvasGroup.alpha = 0f;

		// Disable graph due to redraw issues caused by allowFreeChartSize on the RectTransform in some cases.
		// Therefore repopulating is best, as the `allowFreeChartSize` cannot be set to `false`.
		_graphChart.gameObject.SetActive(false);

		// Toggle expanded / collapse
		action();

		// Example: with a duration of 0.15 and 0.05 second frames, widths are set at t 0, 0.33 and
		// 0.67, then the line after the loop sets the exact target.
		var elapsedTime = 0f;
		if (isPlayScaleAnimation)
		{
			while (elapsedTime < _animationDuration)
			{
				_layoutElement.preferredWidth = Mathf.Lerp(initialWidth, targetWidth, elapsedTime / _animationDuration);

				elapsedTime += Time.deltaTime;
				yield return null;
			}
		}
		// Without animation the width snaps straight to the target.
		_layoutElement.preferredWidth = targetWidth;

		_graphChart.gameObject.SetActive(true);
		// Wait for graph to be in a ready state
		yield return null;

		// Unity's null check also reports destroyed objects, so the coroutine stops if they were
		// destroyed while it waited.
		if (_graphCanvasGroup == null)
		{
			yield break;
		}

		_graphCanvasGroup.alpha = 1f;

		elapsedTime = 0f;
		while (elapsedTime < _animationDuration)
		{
			if (_leaderboardOverlay == null)
			{
				yield break;
			}

			// Both overlays fade from opaque to clear over the same duration as the resize.
			_leaderboardOverlay.alpha = Mathf.Lerp(1f, 0f, elapsedTime / _animationDuration);
			_dashboardOverlay.alpha = Mathf.Lerp(1f, 0f, elapsedTime / _animationDuration);

			elapsedTime += Time.deltaTime;
			yield return null;
		}

		if (_leaderboardOverlay == null)
		{
			yield break;
		}

		// Final values are set explicitly because the loop stops before t reaches 1; raycasts are
		// unblocked only here, so input stays blocked for the whole transition.
		_leaderboardOverlay.alpha = 0f;
		_leaderboardOverlay.blocksRaycasts = false;
		_dashboardOverlay.alpha = 0f;
		_dashboardOverlay.blocksRaycasts = false;
	}

	private void SaveLeaderboardState(State state)
	{
		// Maps the enum to the string passed to DataEditManager; any state other than Collapsed
		// gives show_expand.
		Singleton<DataManager>.Instance.RunCoroutine(Singleton<DataEditManager>.Instance.SetLeaderboardState(state == State.Collapsed
			? "show_collapse"
			: "show_expand"));
	}
}
