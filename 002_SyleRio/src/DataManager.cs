/*
 * Keeps one persistent object that holds app-wide state: the chosen config, exercise defaults and
 * dashboard styling read from JSON files under streaming assets, the signed-in user's auth and
 * profile, and program, session and dashboard data fetched from the web service. Awake keeps the
 * object across scene loads and lets a remote config switch which config file is used. Start then
 * fixes a date culture, loads the local files and picks the first scene. The fetch coroutines
 * start several API calls whose callbacks fill properties, then wait until
 * APIUtils.RunningAPICalls reaches zero before calling back, so callers read those properties only
 * afterwards. SetUpcomingExercise turns a chosen exercise into CurrentSelectedData, layering
 * dual-task defaults, theme and program progression on top.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using SyleRio.Onboarding;
using Sentry;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

/// <summary>
/// Derives from Singleton&lt;DataManager&gt;, so other code reaches this object through Instance,
/// as PAPSignOn does.
/// </summary>
public class DataManager : Singleton<DataManager>
{
	/// <summary>
	/// Selects which config JSON GetConfigFilename returns. Offline also stops Awake from starting
	/// RemoteConfig.
	/// </summary>
	public enum ConfigType
	{
		Local,
		Dev,
		Staging,
		Prod,
		Offline
	}

	/// <summary>
	/// This is the inspector default. Awake's remote-config handler can replace it with any enum
	/// name, matched case-insensitively.
	/// </summary>
	public ConfigType UseConfigType = ConfigType.Prod;
	/// <summary>
	/// The Dev file name. Each of these names maps to exactly one ConfigType in GetConfigFilename.
	/// </summary>
	string _configFileName = "config-dev.json";
	string _configLocalFileName = "config-local.json";
	string _configStagingFileName = "config-staging.json";
	string _configProdFileName = "config-prod.json";
	string _configOfflineFileName = "config-offline.json";
	string _exerciseInfoFileName = "Exercise.json";
	string _dashboardStylingFileName = "DashboardStyling.json";


	public AllExerciseData NTData { get; set; }
	public CurrentExerciseData CurrentSelectedData { get; set; }
	public ConfigData ConfigData { get; set; }
	public DashboardStylingData DashboardStylingData { get; set; }
	public AuthData UserAuthData { get; set; }
	public string SHA1Password { get; set; }
	/// <summary>
	/// Non-null only while an admin is viewing an end user's dashboard. FetchUserData sets and
	/// clears it, and IsSuperAdmin, SetDashboardMode and GetDashboardMode use it to act as that
	/// admin.
	/// </summary>
	public AuthData AdminUserAuthData { get; set; }
	public AllUserInfo AdminUserInfo { get; set; }
	public TrialData[] CapturedSessions { get; set; }
	public CapturedData Captured_Data { get; set; }
	public AllSessionsData SessionsData { get; set; }
	public AllEadResultData AllEadResults { get; set; }
	public AllUserAnalyticsData AllUserAnalyticsData { get; private set; }
	public AllUserInfo AllUserInfo { get; set; }
	public UserProgramInfo UserProgramInfo { get; set; }
	public NextSessionInfo NextSessionInfo { get; set; }
	public DynamicSequenceInfo DynamicSequence { get; set; }
	public OpenTrainingInfo OpenTrainingInfo { get; set; }
	public List<NextEADInfo> ProgramPhaseEADs { get; set; }
	/// <summary>
	/// Keyed by an exercise's EAD id and filled asynchronously by GetEADInfo as responses arrive.
	/// It is null when the current session has no exercise list.
	/// </summary>
	public Dictionary<string, NextEADInfo> ExerciseEADs { get; set; }
	public EAD ChosenExerciseEAD { get; set; }
	public DualTask ChosenDualTask { get; set; }
    public TemplateData TemplateData { get; set; }
	public AllUserStats AllUserStats { get; set; }
	public UserStats UserStats { get; set; }
	public ExerciseTip ExerciseTip { get; set; }

	public string AccessToken { get; set; }
	[HideInInspector]
	public string ImpersonatingUser;
	public string SelectedNTeInstance { get; set; }
	public GetOrgProgramsResponseEAD EADPreview { get; set; }
	public TrainingSceneType TrainingSceneType { get; set; }
	public string CurrentSessionID { get; set; }
    public bool IsShowNewFeatures { get; set; } = false;
	public bool UsedWebGLAuthToken { get; set; } = false;
	public DebugSequence DebugSequence { get; set; }
	public string AppVersion { get; set; }


    public OrgInfoData OrganizationInfo { get; private set; }
	public GetOrgStatsResponseData OrganizationStats { get; private set; } 
	public OrgLicense Licenses { get; private set; }

	public DownloadCDNProtectedFile CDNWrapper;

	public UIAudioProfile UIAudio;
	[HideInInspector]
	public TrainingAudioProfile TrainingAudio;
	public TrainingAudioProfile TrainingAudioDigital;
	public TrainingAudioProfile TrainingAudioClassic;

	// Dashboard.
	
	[HideInInspector]
	public DashboardPage PreviousDashPage;

	// end user page when we're in the org dashboard
	[HideInInspector]
	public EnduserDashboardPage PreviousEnduserDashPage;
	//Organization (parent) page when switching to EU dashboard mode.
	[HideInInspector]
	public OrgDashboardPage PreviousOrgDashPage;
	[HideInInspector]
	public OrgDashboardOrgSectionPage PreviousOrgDashOrgSectionPage;
	[HideInInspector]
	public FilterData PreviousOrgDashOrgSectionFilters;

	/// <summary>
	/// Written only through SetData.
	/// </summary>
	public int UIElementsCount { get; set; }

	/// <summary>
	/// These are parallel arrays with one slot per entry of NTData.exercises at the same index,
	/// sized and filled by GetExerciseData.
	/// </summary>
	public string[] ExerciseNames { get; set; }
	public string[] PlayModes { get; set; }
	public string[] TrialModes { get; set; }
	public string[] Icons { get; set; }
	public string[] Descriptions { get; set; }
	public int[] TargetsNumbers { get; set; }
	public int[] ObjectsNumbers { get; set; }
	public int[] TrialNumbers { get; set; }
	public float[] Durations { get; set; }
	public string[] RenderingModes { get; set; }
	public float[] InitialSpeeds { get; set; }
	public bool[] IsHighLighted { get; set; }
	public bool[] CanAdjustSpeed { get; set; }
	public string[] DisplayScore { get; set; }


    public int LoginCount;
	public string RestoredData;
	/// <summary>
	/// True while a GetOrgDetails request is in flight. Other LoadOrganizationInfo calls wait on it
	/// instead of sending a second request.
	/// </summary>
	bool _isFetchingGetOrgDetails;
	/// <summary>
	/// Time.time when the last GetOrgDetails request started. Zero means no request has been sent
	/// yet, which disables the cooldown shortcut.
	/// </summary>
	float _getOrgDetailsTime;
	/// <summary>
	/// Seconds within which a non-forced LoadOrganizationInfo reuses cached data.
	/// </summary>
	float _getOrgDetailsCooldown = 10f;

	/// <summary>
	/// LoadSceneAsync instantiates this to block clicks while a scene loads.
	/// </summary>
	public GameObject SceneLoadClickBlockerPrefab;

	void Start()
	{
		// Changing the default date format to DD-MMM-YYYY to fix constant compatibiliy errors between systems that have a different date format.
		var newCulture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
		newCulture.DateTimeFormat.ShortDatePattern = "dd-MMM-yyyy";
		newCulture.DateTimeFormat.LongTimePattern = "dd-MMM-yyyy";
		// Only the current thread's culture is replaced. The clone keeps every other setting of
		// the user's own culture.
		Thread.CurrentThread.CurrentCulture = newCulture;

		// LoadJSONData throws FileNotFoundException for a missing file. If any of these three
		// files is absent, Start stops before choosing a scene and before subscribing to
		// sceneLoaded.
		LoadConfigData();
		LoadDashboardStylingData();
		LoadExerciseData();

		// When a demo setup object is assigned, login is skipped and warm-up training opens
		// directly. A scene whose name contains "developer" stays where it is. Any other scene
		// goes to login.
		if (TrainingSetupDemo != null)
		{
			TrainingSceneType = TrainingSceneType.WarmUp;
			SceneManager.LoadScene("Scenes/TrainingScene");
		}
		else if (SceneManager.GetActiveScene().name.ToLower().Contains("developer"))
		{
			Debug.LogWarning("Login scene was bypassed");
		}
		else
		{
			LoadLoginScene();
		}

		// From here on, each scene load adds a Sentry breadcrumb through OnLevelFinishedLoading.
		SceneManager.sceneLoaded += OnLevelFinishedLoading;
	}


	private void Awake()
	{
		// Awake runs before Start, so this object and its cached data survive every later
		// LoadScene.
		DontDestroyOnLoad(gameObject);

		if (UseConfigType != ConfigType.Offline)
		{
			// When the remote config's API value parses as a ConfigType name, the config type is
			// switched and ConfigData is reloaded. For example "staging" becomes Staging and loads
			// config-staging.json. The reload replaces any WebserviceURL that SetAuthUserData had
			// written.
			RemoteConfig.OnFetched += () =>
			{
				if (!string.IsNullOrWhiteSpace(Singleton<RemoteConfig>.Instance.AppConfig.API) &&
				    Enum.TryParse<DataManager.ConfigType>(Singleton<RemoteConfig>.Instance.AppConfig.API, true,
					    out var res))
				{
					UseConfigType = res;
					LoadConfigData();

					SentrySdk.ConfigureScope(scope => { scope.Environment = UseConfigType.ToString(); });
				}
			};


			// The handler is subscribed before Init, so it is already in place however soon the
			// fetch completes.
			Singleton<RemoteConfig>.Instance.Init();
		}
	}

	void LoadLoginScene()
	{
		// Each trip to the login scene starts with an empty CapturedData.
		Captured_Data = new CapturedData();
		SceneManager.LoadScene("LoginScene");
	}

	void OnApplicationQuit()
	{
		// Does the same server-side clearing as Logout. It is skipped when nobody is signed in or
		// the user is a super admin.
		ClearActivity();
	}

	/// <summary>
	/// Logout of the current session. Best to redirect to the login scene with the 'LoadLoginScene' function.
	/// </summary>
	public void Logout(bool loadEndUserDash = false)
	{
		// With loadEndUserDash true, AccessToken and ImpersonatingUser are kept. FetchUserData
		// relies on this to send AuthenticateAsEndUser with the admin's token after clearing the
		// cached user data.
		SentrySdk.AddBreadcrumb("Logout", "auth");
		SentrySdk.ConfigureScope(scope => { scope.User = null; });

		// Must run before UserAuthData is cleared, because ClearActivity only sends the request
		// when UserAuthData is set.
		ClearActivity();

		if (!loadEndUserDash)
		{
			AccessToken = null;
			ImpersonatingUser = null;
		}

		UserAuthData = null;
		// A pending organisation fetch is dropped with no callback after a new login.
		_isFetchingGetOrgDetails = false;

		// FetchUserData requests each of these only when it is null, so clearing them forces a
		// fresh fetch. OpenTrainingInfo and DynamicSequence are not cleared here.
		AllUserInfo = null;
		AllUserStats = null;
		SessionsData = null;
		AllEadResults = null;
		UserProgramInfo = null;
		NextSessionInfo = null;
		ProgramPhaseEADs = null;
		ExerciseEADs = null;
	}

	void ClearActivity()
	{
		// IsSuperAdmin dereferences UserAuthData, so the null check has to come first.
		if (UserAuthData != null && !IsSuperAdmin())
		{
			StartCoroutine(APIUtils.DELETE_API_Call<GenericResponse>(this, "account/ClearActivity"));
		}
	}


	/// <summary>
	/// Loads a json file from the streamingAssets/Data directory and attempts to
	/// deserialize using JsonUtility.FromJson
	/// </summary>
	public T LoadJSONData<T>(string fileName)
	{
		// The file is read synchronously with File APIs from the path FileHelper builds.
		// JsonUtility fills only the serializable fields of T.
		var rawPath = FileHelper.GetStreamingAssetPath(fileName);

		if (!File.Exists(rawPath))
		{
			throw new FileNotFoundException("Cannot load JSON data file " + fileName);
		}
		
		return JsonUtility.FromJson<T>(File.ReadAllText(rawPath));
    }

	string GetConfigFilename()
	{
		// The prod default only survives if UseConfigType holds a value outside the five named
		// ones, such as a cast integer.
		var configFileName = _configProdFileName;
		if (UseConfigType == ConfigType.Local)
		{
			configFileName = _configLocalFileName;
		}
		else if (UseConfigType == ConfigType.Dev)
		{
			configFileName = _configFileName;
		}
		else if (UseConfigType == ConfigType.Staging)
		{
			configFileName = _configStagingFileName;
		}
		else if (UseConfigType == ConfigType.Prod)
		{
			configFileName = _configProdFileName;
		}
		else if (UseConfigType == ConfigType.Offline)
		{
			configFileName = _configOfflineFileName;
		}

		return configFileName;
	}

	void LoadConfigData()
	{
		// Replaces the whole object, so a WebserviceURL set earlier by SetAuthUserData is lost.
		ConfigData = LoadJSONData<ConfigData>(GetConfigFilename());
    }

	void LoadExerciseData()
	{
		// Only the Data member of the deserialized wrapper is kept.
		CurrentSelectedData = LoadJSONData<AllCurrentExerciseData>(_exerciseInfoFileName).Data;
    }

	public void LoadOrganizationInfo(bool isForceFetch = true, Action callback = null)
	{
		// A fetch is already in flight. The callback path waits for it to finish and then runs
		// without sending a second request or a new GetOrgStats call.
		if (_isFetchingGetOrgDetails)
		{
			StartCoroutine(WaitForGetOrgDetails(() => { RunCoroutine(PostGetOrgDetails(callback)); }));
			return;
		}

		// don't trigger calls quickly after eachother if we don't need to force it & we've got data already
		if (!isForceFetch && _getOrgDetailsTime != 0 && Time.time - _getOrgDetailsTime < _getOrgDetailsCooldown)
		{
			// Within the cooldown, cached OrganizationInfo is reused and only the callback and
			// dashboard refresh run.
			RunCoroutine(PostGetOrgDetails(callback));
			return;
		}

		// This restarts the window. For example, after a fetch at 100 s, a non-forced call at 105
		// s reuses the cache, while one at 111 s fetches again.
		_getOrgDetailsTime = Time.time;
		_isFetchingGetOrgDetails = true;
		RunCoroutine(
			APIUtils.GET_API_Call<OrgInfoDataResult>(this, "admin/GetOrgDetails",
				(OrgInfoDataResult value) =>
				{
					// The flag is cleared before PostGetOrgDetails runs, so callers parked in
					// WaitForGetOrgDetails resume in the same pass. On an error only the flag is
					// cleared, and the callback is not invoked.
					_isFetchingGetOrgDetails = false;
					OrganizationInfo = value.Data;
					RunCoroutine(PostGetOrgDetails(callback));
				},
				(UnityWebRequest request) => { _isFetchingGetOrgDetails = false; }));


		//This is being called because _OrganizationData means different things on different screens
		//Updating org data & stats should be separated so they can't effect other things like
		//  LicensesAvailability
		RunCoroutine(
			APIUtils.GET_API_Call<GetOrgStatsResponse>(this, "admin/GetOrgStats",
				value => { OrganizationStats = value.Data; }));
	}

	IEnumerator WaitForGetOrgDetails(Action onLoad)
	{
		// WaitUntil re-checks the flag once per frame.
		yield return new WaitUntil(() => !_isFetchingGetOrgDetails);
		onLoad();
	}

	IEnumerator PostGetOrgDetails(Action callback)
	{
		// The caller's callback runs first, before OrganizationStats is known to have arrived.
		callback?.Invoke();

		// OrganizationStats is never set back to null here. After the first stats response, this
		// wait passes immediately even if a newer request is still pending.
		yield return new WaitUntil(() => OrganizationStats != null);
		var orgDash = FindObjectOfType<PopulateOrganizationDashboard>();
		if (orgDash)
		{
			orgDash.ShowOrgStats();
			orgDash.RefreshDashboard();
		}
	}

	public void GetUserLicensesAvailability(Action callback = null)
	{
		RunCoroutine(
			APIUtils.GET_API_Call<LicenseInfoData>(this, "admin/GetUserLicensesAvailability",
				(LicenseInfoData value) =>
				{
					// Runs only on success. Without a response, neither Licenses nor the callback
					// changes.
					this.Licenses = value.Data;
					callback?.Invoke();
				}));
	}

	public IEnumerator GetLoginOrgInfo(Action callback)
	{
		int tasksDone = 0;

		// Each callback adds one, and GetUserLicensesAvailability calls its callback only on
		// success. The count can reach 2 before OrganizationStats arrives, because
		// PostGetOrgDetails invokes its callback before waiting for stats.
		LoadOrganizationInfo(true, () => tasksDone++);
		GetUserLicensesAvailability(() => tasksDone++);

		yield return new WaitUntil(() => tasksDone == 2);
		callback();
	}

	public IEnumerator GetLoginEnduserInfo(Action callback)
	{
		int tasksDone = 0;

		// Only the organisation details are needed here, so the wait below counts to 1.
		LoadOrganizationInfo(true, () => tasksDone++);

		yield return new WaitUntil(() => tasksDone == 1);
		callback();
	}

	public void LoadDashboardStylingData()
	{
		DashboardStylingData = LoadJSONData<DashboardStylingData>(_dashboardStylingFileName);
    }

	void SetData(int uiElementsCount)
	{
		// Stores the count read by other code through UIElementsCount.
		this.UIElementsCount = uiElementsCount;
	}

	public void SetAuthUserData(AuthData authData)
	{
		UserAuthData = authData;
		AccessToken = authData.access_token;

		// The server-supplied URL replaces WebserviceURL only when it contains "http", as any http
		// or https address does. Otherwise the config file's value stays.
		if (authData.api_url != null && authData.api_url.Contains("http"))
		{
			ConfigData.WebserviceURL = authData.api_url;
		}
	}

	public IEnumerator FetchUserData(bool loadEndUserData, Action callback, string endUserLoad = null)
	{
		//if called when an organization/admin is "switching" to an eu dashboard
		//stash the users auth data, then log that new user in.
		if (!string.IsNullOrWhiteSpace(endUserLoad))
		{
			// If AdminUserAuthData is already set, this is a switch from one end user to another.
			// The admin token is restored so the authenticate call runs as the admin, and the
			// original stash is kept. Otherwise this is the first switch, and the admin's auth and
			// info are stashed.
			if (AdminUserAuthData != null)
			{
				AccessToken = AdminUserAuthData.access_token;
			}
			else
			{
				AdminUserAuthData = UserAuthData;
				AdminUserInfo = AllUserInfo;
			}

			// Keeps AccessToken for the request below and clears the cached user data, so the
			// requests further down fetch it for the end user.
			Logout(true);

			RunCoroutine(APIUtils.GET_API_Call<AuthDataResponse>(this, "Admin/AuthenticateAsEndUser&endUserID=" + endUserLoad,
				value =>
				{
					// On success, SetAuthUserData replaces AccessToken with the end user's token,
					// so every request started after the wait acts as that user.
					ImpersonatingUser = endUserLoad;
					SetAuthUserData(value.Data);
					SentrySdk.AddBreadcrumb("Impersonating: " + endUserLoad, "auth");
				}));
			//wait for you to get resolution.
			yield return new WaitUntil(() => APIUtils.RunningAPICalls == 0);
		}
		else if (AdminUserAuthData != null)
		{
			//Switching back to an admin account
			//change data assignment to the admin for each needed bit of data
			Logout();
			// This is the switch back from an end user. Logout has cleared all cached data, so the
			// requests below refetch it with the restored admin token. AdminUserInfo is discarded
			// rather than copied into AllUserInfo, so GetUserInfo runs again.
			UserAuthData = AdminUserAuthData;
			AccessToken = UserAuthData.access_token;

			AdminUserAuthData = null;
            AdminUserInfo = null;
		}

		// Each request below is sent only when its cache is null. A repeat call with nothing
		// cleared sends none of them, and the wait passes at once.
		if (AllUserInfo == null)
		{
			RunCoroutine(APIUtils.GET_API_Call<AllUserInfo>(this, "Account/GetUserInfo",
				value =>
				{
					AllUserInfo = value;

					SentrySdk.ConfigureScope(scope =>
					{
						scope.User = new Sentry.User
						{
							Id = value.Data.Instance,
							Email = value.Data.sEmail,
							Other = new Dictionary<string, string>
							{
								{ "Name", value.Data.sFirstName + " " + value.Data.sLastName }
							}
						};
					});

					// Open-training programs and dynamic sequences are loaded for advanced admins,
					// for users whose package grants open training, and for any role other than
					// END_USER.
					if (AllUserInfo.Data.AdvancedAdmin || AllUserInfo.Data.UserPackage.OpenTrainingAccess || UserAuthData.role != "END_USER")
					{
						// OpenTrainingInfo is refetched when the organisation differs from the
						// previous GetUserInfo. _previousOrgId starts empty, so the first login
						// always fetches it.
						if (OpenTrainingInfo == null || _previousOrgId != AllUserInfo.Data.sOrgId)
						{
							RunCoroutine(APIUtils.GET_API_Call<OpenTrainingInfo>(this, "Account/GetOpenTrainingPrograms",
								result => { OpenTrainingInfo = result; }));
						}

						if (DynamicSequence == null)
						{
							RunCoroutine(APIUtils.GET_API_Call<DynamicSequenceInfo>(this, "Account/GetDynamicSequences",
								result => { DynamicSequence = result; }));
						}
					}

					// With the Local config, terms acceptance is forced to true after every fetch.
					if (UseConfigType == ConfigType.Local)
					{
						AllUserInfo.Data.bAcceptedTerms = true;
					}
					_previousOrgId = AllUserInfo.Data.sOrgId;

				}));
		}

        if (UserProgramInfo == null)
		{
			RunCoroutine(APIUtils.GET_API_Call<UserProgramInfo>(this, "Account/GetUserPrograms",
                value =>
                {
                    UserProgramInfo = value;
				}));
		}

        // Taken before any request so the load time can be subtracted from TimeUntilNextSession
        // after the wait.
        var sessionLimitTimeOffset = Time.realtimeSinceStartup;
        bool isGetNextSessionInfo = false;
        
		if (loadEndUserData)
		{
			if (SessionsData == null)
			{
				RunCoroutine(APIUtils.GET_API_Call<AllSessionsData>(this, "EndUser/GetUserVelvoLioResults",
					value =>
					{
						SessionsData = value;
                    }));
			}
            
            if (AllEadResults == null)
            {
                RunCoroutine(APIUtils.GET_API_Call<AllEadResultData>(this, "EndUser/GetAllEADResults",
                    value =>
                    {
                        AllEadResults = value;
                    }));
            }
			
			if (AllUserStats == null)
			{
				RunCoroutine(APIUtils.GET_API_Call<AllUserStats>(this, "Account/GetAnalytics",
					value => { AllUserStats = value; }));
			}

			if (NextSessionInfo == null)
            {
                // Records that this call requested NextSessionInfo. Only then is the countdown
                // adjusted below.
                isGetNextSessionInfo = true;

				RunCoroutine(APIUtils.GET_API_Call<NextSessionInfo>(this, "Account/GetCurrentUserProgram",
					value =>
					{
						NextSessionInfo = value;
						GetEADInfo();
					}));
			}

			if (DynamicSequence == null)
			{
				RunCoroutine(APIUtils.GET_API_Call<DynamicSequenceInfo>(this, "Account/GetDynamicSequences",
					value =>
					{
						DynamicSequence = value;
					}));
			}
		}

        // Waits for every API call in flight, including ones started by other code and the EAD
        // requests started from GetEADInfo.
        yield return new WaitUntil(() => APIUtils.RunningAPICalls == 0);
		
        if (isGetNextSessionInfo && NextSessionInfo.Data.TimeUntilNextSession != 0)
        {
			// The load time is removed from the countdown, truncated to an int and clamped at
			// zero. For example, 3600 with a 2.5 s load gives 3597, and 2 with a 3 s load gives 0.
			NextSessionInfo.Data.TimeUntilNextSession =
				(int)Mathf.Max(0,
					NextSessionInfo.Data.TimeUntilNextSession - (Time.realtimeSinceStartup - sessionLimitTimeOffset));
        }

		callback();
	}

	void GetEADInfo()
	{
		// Only the first session group is used. An empty group array leaves it null.
		var currentSession = NextSessionInfo.Data.CurrentSessionGroup.Length > 0
			? NextSessionInfo.Data.CurrentSessionGroup[0]
			: null;

		// A new list is made on each call and filled asynchronously, in the order the responses
		// arrive rather than the order the requests were sent.
		ProgramPhaseEADs = new List<NextEADInfo>();
		// The program-level pre and post EADs are requested first, then those of the current
		// session.
		AddEADInfo(NextSessionInfo.Data.CurrentProgramInfo, ProgramPhaseEADs);

		if (currentSession != null)
		{
			AddEADInfo(currentSession, ProgramPhaseEADs);
		}

		if (currentSession != null && currentSession.aNTe != null)
		{
			// A fresh dictionary is made each time, so entries from an earlier session never carry
			// over.
			ExerciseEADs = new Dictionary<string, NextEADInfo>();
			for (int i = 0; i < currentSession.aNTe.Length; i++)
			{
				var ntedEADId = currentSession.aNTe[i].sEADId;

				// The key check only sees responses that have already come back. Two exercises
				// with the same id can both start a request; the second answer replaces the first.
				if (!string.IsNullOrWhiteSpace(ntedEADId) && !ExerciseEADs.ContainsKey(ntedEADId))
				{
					RunCoroutine(APIUtils.GET_API_Call<NextEADInfo>(this, "account/GetEAD&Instance=" + ntedEADId + "&type=none",
						(NextEADInfo ead) => { ExerciseEADs[ntedEADId] = ead; }));
				}
			}
		}
		else
		{
			ExerciseEADs = null;
		}
	}

	void AddEADInfo(EADInfo eadInfo, List<NextEADInfo> eadList)
	{
		// Each id is requested only when it is not blank, with type pre or post. The response is
		// appended to the list passed in.
		if (!string.IsNullOrWhiteSpace(eadInfo.sEADIdPre))
		{
			RunCoroutine(APIUtils.GET_API_Call<NextEADInfo>(this, "account/GetEAD&Instance=" + eadInfo.sEADIdPre + "&type=pre",
				(NextEADInfo ead) => { eadList.Add(ead); }));
		}

		if (!string.IsNullOrWhiteSpace(eadInfo.sEADIdPost))
		{
			RunCoroutine(APIUtils.GET_API_Call<NextEADInfo>(this, "account/GetEAD&Instance=" + eadInfo.sEADIdPost + "&type=post",
				(NextEADInfo ead) => { eadList.Add(ead); }));
		}
	}

	public IEnumerator GetEnduserDashboardData(Action callback)
	{
		// Unlike FetchUserData, this reloads all five data sets without checking whether they are
		// already cached, then applies the same countdown adjustment.
		var sessionLimitTimeOffset = Time.realtimeSinceStartup;

		RunCoroutine(APIUtils.GET_API_Call<AllSessionsData>(this, "enduser/GetUserVelvoLioResults",
			(AllSessionsData value) => { SessionsData = value; }));
		RunCoroutine(APIUtils.GET_API_Call<AllEadResultData>(this, "enduser/GetAllEADResults",
            (AllEadResultData value) => { AllEadResults = value; }));
		RunCoroutine(APIUtils.GET_API_Call<AllUserStats>(this, "Account/getanalytics",
			(AllUserStats value) => { AllUserStats = value; }));
		RunCoroutine(APIUtils.GET_API_Call<UserProgramInfo>(this, "Account/GetUserPrograms",
			(UserProgramInfo value) => { UserProgramInfo = value; }));
		RunCoroutine(APIUtils.GET_API_Call<NextSessionInfo>(this, "Account/GetCurrentUserProgram",
			(NextSessionInfo value) =>
			{
				NextSessionInfo = value;
				// Starts the EAD requests inside the callback. They may still be running when the
				// wait below ends.
				GetEADInfo();
            }));

		yield return new WaitUntil(() => APIUtils.RunningAPICalls == 0);


		if (NextSessionInfo.Data.TimeUntilNextSession != 0)
		{
			//offset by the amount of realtime that has passed to have this closer to a "start of the day" style dailiness limits that are dependent on realtime elapsed over loading the dash
			NextSessionInfo.Data.TimeUntilNextSession = (int)Mathf.Max(0,
				NextSessionInfo.Data.TimeUntilNextSession - (Time.realtimeSinceStartup - sessionLimitTimeOffset));

		}

		callback();
	}

	private void GetExerciseData()
	{
		// NTData must be assigned before this runs. Every array is reallocated to the exercise
		// count, so stale entries from a longer list cannot remain.
		var exerciseCount = NTData.exercises.Length;
		ExerciseNames = new string[exerciseCount];
		PlayModes = new string[exerciseCount];
		Icons = new string[exerciseCount];
		Descriptions = new string[exerciseCount];
		TargetsNumbers = new int[exerciseCount];
		ObjectsNumbers = new int[exerciseCount];
		TrialNumbers = new int[exerciseCount];
		Durations = new float[exerciseCount];
		RenderingModes = new string[exerciseCount];
		InitialSpeeds = new float[exerciseCount];
		IsHighLighted = new bool[exerciseCount];
		CanAdjustSpeed = new bool[exerciseCount];
		DisplayScore = new string[exerciseCount];
		TrialModes = new string[exerciseCount];

		for (int i = 0; i < exerciseCount; i++)
		{
			ExerciseNames[i] = NTData.exercises[i].sTitle;
			PlayModes[i] = NTData.exercises[i].iNTPlay_Mode;
			Icons[i] = NTData.exercises[i].sIconPath;
			Descriptions[i] = NTData.exercises[i].sSDesc;
			TargetsNumbers[i] = NTData.exercises[i].iNTTargets;
			ObjectsNumbers[i] = NTData.exercises[i].iNTObjects;
			TrialNumbers[i] = NTData.exercises[i].iNOOFTrials;
			Durations[i] = NTData.exercises[i].iNTTrial_Duration;
			RenderingModes[i] = NTData.exercises[i].iRendering_Mode;
			InitialSpeeds[i] = NTData.exercises[i].rInitial_Speed;
			IsHighLighted[i] = NTData.exercises[i].bHighlight;
			CanAdjustSpeed[i] = NTData.exercises[i].bCanAdjustSpeed;
			DisplayScore[i] = NTData.exercises[i].sDisplayScore;
			TrialModes[i] = NTData.exercises[i].iNTTrial_Mode;
		}
	}

	/// <summary>
	/// Used for running coroutine on game object with prefab script attached.
	/// </summary>
	public new void RunCoroutine(IEnumerator coroutine)
	{
		// Declared with new because it hides an inherited member of the same name. The coroutine
		// runs on this object, which DontDestroyOnLoad keeps alive across scene loads.
		StartCoroutine(coroutine);
	}

	/// <summary>
	/// Standard GET call. i.e. localhost:1900/api/webservice/authenticate
	/// </summary>
	public void RunGetCoroutine<T>(string request, Action<T> callback,
		Action<UnityWebRequest> callbackError = null)
	{
		// Passes this object as the first argument, which the non-API variant below leaves out.
		RunCoroutine(APIUtils.GET_API_Call(this, request, callback: callback, callbackError: callbackError));
	}

	/// <summary>
	/// Standard GET call but with the non API route. i.e localhost:1900/configEnd
	/// </summary>
	public void RunGetCoroutineNonAPI<T>(string request, Action<T> callback,
		Action<UnityWebRequest> callbackError = null)
	{
		RunCoroutine(APIUtils.GET_API_Call(request, callback: callback, callbackError: callbackError));
	}

	public bool IsSuperAdmin()
	{
		// True when the user's own role is ORG_SUADMIN or SUADMIN, or while impersonating from a
		// SUADMIN admin. It throws a NullReferenceException when UserAuthData is null.
		return UserAuthData.role == "ORG_SUADMIN" || UserAuthData.role == "SUADMIN" ||
		       AdminUserAuthData != null && (AdminUserAuthData.role == "SUADMIN" ||
		                                     AdminUserAuthData.role == "SUADMIN");
	}

	public void LoadOtherUserEnduserDashboard(string userInstance, OrgDashboardPage currentOrgPage,
		OrgDashboardOrgSectionPage currentOrgSectionPage = OrgDashboardOrgSectionPage.Enduser, FilterData filters = null)
	{
		if (SceneManager.sceneCount == 2)
		{
			//There are currently two dashboards open, wait for the other dashboard to close before loading
			return;
		}

		// The scene loads in the background but stays inactive until FetchUserData has finished.
		// Only then does activateScene let it switch.
		LoadSceneAsync("EndUserDashBoardScene", (Action activateScene) =>
		{
			// The return pages are saved only on the first switch from the organisation side.
			// Moving between end users therefore keeps the original organisation page to go back
			// to.
			if (AdminUserAuthData == null)
			{
				PreviousOrgDashPage = currentOrgPage;
				PreviousOrgDashOrgSectionPage = currentOrgSectionPage;
				PreviousOrgDashOrgSectionFilters = filters;
			}

			StartCoroutine(FetchUserData(true, () => { activateScene(); }, userInstance));
		});

	}

	public void LoadSceneAsync(string sceneName, Action<Action> callback)
	{
		// The blocker is created before loading starts. On success it is left in the current
		// scene, which the default single-mode load unloads on activation.
		var blocker = Instantiate(SceneLoadClickBlockerPrefab);
		try
		{
			AsyncOperation asyncLoad = SceneManager.LoadSceneAsync(sceneName);
			// Holding activation lets the callback finish its data work before the new scene
			// appears.
			asyncLoad.allowSceneActivation = false;

			callback(() => { asyncLoad.allowSceneActivation = true; });
		}
		catch
		{
			// If loading or the callback throws, the blocker is removed and the exception is
			// swallowed.
			Destroy(blocker);
		}
	}

	public void SetUpcomingExercise(NTe exercise)
	{
		// The fields copied from here on are taken from the exercise unchanged. The optional
		// settings further down are first reset and then overridden.
		SelectedNTeInstance = exercise.Instance;

		CurrentSelectedData.NTeTemplate = exercise.NTeTemplate;
		CurrentSelectedData.sPlayMode = exercise.sPlayMode;
		CurrentSelectedData.sTrialMode = exercise.sTrialMode;
		CurrentSelectedData.iTrials = exercise.iTrials;
		CurrentSelectedData.bHighlight = exercise.bHighlight;
		CurrentSelectedData.bCanAdjustSpeed = exercise.bCanAdjustSpeed;
		CurrentSelectedData.sDisplayScore = exercise.sDisplayScore;
		CurrentSelectedData.iCorePlusTrial = exercise.iCorePlusTrial;
		CurrentSelectedData.fCorePlusDuration = exercise.fCorePlusDuration;
		CurrentSelectedData.iObjects = exercise.iObjects;
		CurrentSelectedData.BlueTargets = exercise.BlueTargets;

		CurrentSelectedData.bDynamic = exercise.bDynamic;
		CurrentSelectedData.fIndexDuration = exercise.fIndexDuration;
		CurrentSelectedData.fAnswerDuration = exercise.fAnswerDuration;
		CurrentSelectedData.fSpeedOverride = exercise.fSpeedOverride;

		CurrentSelectedData.iTargets = exercise.iTargets;
		CurrentSelectedData.fTrialDuration = exercise.fTrialDuration;
		CurrentSelectedData.fInitial_Speed = exercise.fInitial_Speed;
		CurrentSelectedData.sEADId = exercise.sEADId;
		
		CurrentSelectedData.bOpticFlow = exercise.bOpticFlow;

		// set defaults regardless so we don't hit stale data
		CurrentSelectedData.fOpticFlowSpeed = 0;
		CurrentSelectedData.fBeamSpeed = 0;
		CurrentSelectedData.iStroopWordCount = 0;
		CurrentSelectedData.iMathOpCount = 0;
        CurrentSelectedData.iMathOpExposure = 0;
        CurrentSelectedData.iReactExposure = 0;
        CurrentSelectedData.iImpulseExposure = 0;
        CurrentSelectedData.sImpulseRate = "";
        CurrentSelectedData.iMemoryCount = 0;
		CurrentSelectedData.iMemoryExposure = 0;
		CurrentSelectedData.iMemoryExposureCount = 0;
		CurrentSelectedData.iDistractionExposure = 0;
		CurrentSelectedData.sDistractionMode = "";
		CurrentSelectedData.sDistractionExclude = "";

		

		// The dual task is matched by Instance, ignoring case. Each OpenTrainingJSON input names a
		// public field of CurrentSelectedData, and its Default string is converted to that field's
		// type. For example, Name "iMemoryCount" with Default "4" stores the int 4. Names with no
		// matching field, blank defaults, iTargets and fTrialDuration are skipped.
		if (!string.IsNullOrWhiteSpace(exercise.sDualTask))
		{
			var dualTask = AllUserInfo.Data.DualTaskOptions.FirstOrDefault(
				d => d.Instance.ToLower() == exercise.sDualTask.ToLower());
			if (dualTask != null)
			{
				ChosenDualTask = dualTask;
				foreach (var input in dualTask.OpenTrainingJSON)
				{
					if (input.Name == "iTargets" || input.Name == "fTrialDuration") continue;

					var fieldInfo = CurrentSelectedData.GetType().GetField(input.Name);
					if (fieldInfo != null && !string.IsNullOrWhiteSpace(input.Default))
						fieldInfo.SetValue(CurrentSelectedData,
							Convert.ChangeType(input.Default, fieldInfo.FieldType));
				}
			}
		}

		// Exercise values replace the reset or dual-task value only when positive or non-empty. A
		// zero keeps whatever the dual task set.
		if (exercise.fOpticFlowSpeed > 0)
		{
			CurrentSelectedData.fOpticFlowSpeed = exercise.fOpticFlowSpeed;
		}

		if (exercise.fBeamSpeed > 0)
		{
			CurrentSelectedData.fBeamSpeed = exercise.fBeamSpeed;
		}
		
		if (exercise.iStroopWordCount > 0)
		{
			CurrentSelectedData.iStroopWordCount = exercise.iStroopWordCount;
		}

		if (exercise.iMathOpCount > 0)
		{
			CurrentSelectedData.iMathOpCount = exercise.iMathOpCount;
		}

        if (exercise.iMathOpExposure > 0)
        {
            CurrentSelectedData.iMathOpExposure = exercise.iMathOpExposure;
        }

        if (exercise.iReactExposure > 0)
        {
            CurrentSelectedData.iReactExposure = exercise.iReactExposure;
        }
        
        if (exercise.iImpulseExposure > 0)
        {
            CurrentSelectedData.iImpulseExposure = exercise.iImpulseExposure;
        }

        if (!string.IsNullOrEmpty(exercise.sImpulseRate))
        {
            CurrentSelectedData.sImpulseRate = exercise.sImpulseRate;
        }

        if (exercise.iMemoryCount > 0)
        {
			CurrentSelectedData.iMemoryCount = exercise.iMemoryCount;
        }

		if (exercise.iMemoryExposure > 0)
        {
			CurrentSelectedData.iMemoryExposure = exercise.iMemoryExposure;
        }

		if (exercise.iMemoryExposureCount > 0)
        {
			CurrentSelectedData.iMemoryExposureCount = exercise.iMemoryExposureCount;
		}

		if (exercise.iDistractionExposure > 0)
		{
			CurrentSelectedData.iDistractionExposure = exercise.iDistractionExposure;
		}

		if (!string.IsNullOrEmpty(exercise.sDistractionMode))
		{
			CurrentSelectedData.sDistractionMode = exercise.sDistractionMode;
		}

		if (!string.IsNullOrEmpty(exercise.sDistractionExclude))
		{
            CurrentSelectedData.sDistractionExclude = exercise.sDistractionExclude;
		}


		var theme = GetTheme(exercise.TargetSetting);

        // A theme that hides the target skin yields an empty TargetSetting.
        CurrentSelectedData.TargetSetting  = theme.IsShowTargetSkin? theme.Instance : "";
        CurrentSelectedData.BackgroundURL = exercise.BackgroundURL;

        // When the exercise has no background and the theme shows one, the URL, blur and opacity
        // come from the user's target-setting option whose Instance matches the theme.
        if (string.IsNullOrWhiteSpace(exercise.BackgroundURL) && theme.IsShowBackground)
        {
            var tgtSetting = AllUserInfo.Data.ExerciseTargetSettingOptions.Find(o => theme.Instance == o.Instance);
            CurrentSelectedData.BackgroundURL = tgtSetting.BackgroundURL.Url;
			CurrentSelectedData.BackgroundBlurURL = tgtSetting.BackgroundURL.Blur;
            CurrentSelectedData.BackgroundOpacity = tgtSetting.BackgroundURL.Opacity;
        }

        //Previews don't have NextSessionInfo, so we probably shouldn't bother doing this.
        if (NextSessionInfo == null) return;

        // Overwrites the plain copies of targets, duration and speed made earlier with the
        // progression-adjusted values.
        GetNTeTargetDurationSpeed(exercise, out var target, out var duration, out var speed);
		
        CurrentSelectedData.iTargets = target;
        CurrentSelectedData.fTrialDuration = duration;
        CurrentSelectedData.fInitial_Speed = speed;
    }

	ThemeSetting GetTheme(ThemeSetting exerciseTargetSetting)
	{
		//In these cases the "exercise" target setting is ignored
		if (TrainingSceneType == TrainingSceneType.OpenTraining || TrainingSceneType == TrainingSceneType.Preview)
		{
			// Open training and previews use the exercise's own setting unchanged, flags included.
			return exerciseTargetSetting;
		}

		// These default flags remain for every branch except the one that adopts the exercise's
		// setting. That branch takes the exercise's flags as well.
		ThemeSetting res = new ThemeSetting()
		{ 
			Instance = "",
			IsShowTargetSkin = true,
			IsShowBackground = false
		};

		//If we're in training or trial we use the user's, unless in warm up.
		//this means we will use this instance's TargetSetting even if it doesn't exist, meaning it either 
		//needs to be changed or it means "DEFAULT", which currently is no background and Speed Tower target skin.
		if (TrainingSceneType != TrainingSceneType.WarmUp &&
			!string.IsNullOrWhiteSpace(AllUserInfo.Data.UserTargetSetting))
		{
			res.Instance = AllUserInfo.Data.UserTargetSetting;
		}
		else if (exerciseTargetSetting != null && !string.IsNullOrWhiteSpace(exerciseTargetSetting.Instance))
        {
			res = exerciseTargetSetting;
        }
		//The current program may have a default target setting to use on login - so check if that's the TargetSetting we're supposed to use.
		else if (TrainingSceneType == TrainingSceneType.Training &&
				!string.IsNullOrWhiteSpace(NextSessionInfo.Data.CurrentProgramInfo.TargetSetting))
		{
			res.Instance = NextSessionInfo.Data.CurrentProgramInfo.TargetSetting;
		}
        else
        {
			res.Instance = AllUserInfo.Data.OrgTargetSetting;
        }

		return res;
	}

    public void GetNTeTargetDurationSpeed(NTe exercise, out int target, out float duration, out float speed)
    {
        // NextSessionInfo must be set. Assessments and FixedOverride trial modes keep all three
        // exercise values untouched.
        target = exercise.iTargets;
        duration = exercise.fTrialDuration;
        speed = exercise.fInitial_Speed;

        // only needed for sets, override the target / duration to use what the progression dictates
        var program = NextSessionInfo.Data.CurrentProgramInfo;
        if (!program.IsAssessment && exercise.sTrialMode != "FixedOverride")
        {
            var strategy = exercise.BlueTargets.ToLower().Trim();
   
            if (!exercise.sTrialMode.Contains("Fixed") && 
				TrainingSceneType != TrainingSceneType.OpenTraining && TrainingSceneType != TrainingSceneType.Preview)
            {
                // Only modes without "Fixed" outside open training and preview take the program's
                // target count and seconds. For example, with iNTarg 4 and the selective strategy,
                // target becomes 3. With 2 it stays 2.
                target = program.iNTarg;
                duration = program.iNsecs;
                
                if (strategy == "selective" && target > 2)
                    target -= 1;

                if (target <= 0)
                {
                    target = exercise.iTargets;
                    Debug.LogWarning("currentProgram.iNTarg not defined or set to less than 1, falling back to exercise.iTargets");
                }

                if (duration <= 0)
                {
                    duration = exercise.fTrialDuration;
                    Debug.LogWarning("currentProgram.iNsecs not defined or set to less than 1, falling back to exercise.fTrialDuration");
                }
            }

            if (strategy == "distribute" || strategy == "selective")
            {
                // The distribute and selective strategies always use at least two targets,
                // including fixed modes.
                if (target < 2) target = 2;
            }
            

			// Speed is recomputed in every non-assessment, non-override case. The program
			// threshold is passed as the user speed, the exercise speed as the fallback, and the
			// program's iNTarg as the user's target count.
			var newSpeed = CalculateSpeedFromBaseline(program.fCurrentBaseline, target, exercise.sTrialMode,
				program.fNThreshold, exercise.fInitial_Speed, program.iNTarg);
			
            speed = newSpeed;
        }

    }

    private float CalculateSpeedFromBaseline(float baseline, int numTargets, string trialMode, float userSpeed, float defaultSpeed, int userNumTargets)
	{
		float speed;

		// A positive baseline is scaled by target count: 3.375 for one target, 2.25 for two and
		// 1.5 for three, while other counts are unscaled. For example, baseline 1 with two targets
		// gives 2.25. Without a baseline, the user speed is used if positive, otherwise the
		// default speed.
		if (baseline > 0)
		{
			speed = baseline;

			switch (numTargets)
			{
				case 1:
					speed *= 3.375f;
					break;
				case 2:
					speed *= 2.25f;
					break;
				case 3:
					speed *= 1.5f;
					break;
			}
		}
		else
		{
			if (userSpeed > 0)
				speed = userSpeed;
			else
				speed = defaultSpeed;
		}

		// The overload check comes first, so a mode containing both words is treated as overload.
		trialMode = trialMode.Trim().ToLower();

		// Speed increase for "Speed X" type challenges
		if(trialMode.Contains("overload"))
			speed *= 1.1f;

		// Speed change depending on difference in targets
		else if (trialMode.Contains("stamina"))
        {
			speed *= 1.1f;

			// The difference is numTargets minus userNumTargets. For example, baseline 1, two
			// targets and userNumTargets 3 give 2.25 × 1.1 × 1.5^-1 = 1.65. Three targets against
			// 2 give 1.5 × 1.1 × 0.66 ≈ 1.089.
			var difference = numTargets - userNumTargets;

			if (difference > 0)
			{
				speed *= Mathf.Pow(.66f, difference);
			}
			else if (difference < 0)
			{
				speed *= Mathf.Pow(1.5f, difference);
			}
		}
		else
		{
			// Any mode that is neither overload nor stamina runs at 70 percent. For example,
			// baseline 1 with three targets gives 1.05.
			speed *= 0.7f;
		}

		return speed;
	}

	void OnLevelFinishedLoading(Scene scene, LoadSceneMode mode)
	{
		SentrySdk.AddBreadcrumb("Scene Load: " + scene.name);
	}

	public void PAPSignOn(Action callback = null)
	{
		StartCoroutine(APIUtils.POST_API_Call<GenericResponse>(Instance,
			"Coach/PAPSSOLoginAsync",
			JsonUtility.ToJson(""),
			null,
			response =>
			{
				// Opens the returned Data as a URL only on a Success result with non-blank Data.
				// Otherwise an error notification is shown. The callback runs either way once a
				// response arrives.
				if(response.Result == "Success" && !string.IsNullOrWhiteSpace(response.Data))
				{
					OpenURL.OpenStatic(response.Data);
				} 
				else
				{
					NotificationsManager.ShowNotification(NotificationType.ERROR,
						"Oops, something went wrong. Please try again later.", 8);
				}

				callback?.Invoke();
			}));
	}

	public bool IsNTeAvailable()
	{
		// The checks short-circuit at the first missing piece. The result is true only when the
		// first session group holds at least one exercise.
		return NextSessionInfo != null && 
			   NextSessionInfo.Data.CurrentSessionGroup != null &&
			   NextSessionInfo.Data.CurrentSessionGroup.Length > 0 &&
			   NextSessionInfo.Data.CurrentSessionGroup[0].aNTe != null &&
			   NextSessionInfo.Data.CurrentSessionGroup[0].aNTe.Length > 0;
	}

	public void SetDashboardMode(DashboardPage page, DashboardMode.Mode mode,
		System.Action<bool> callback = null)
	{
		// Any page other than Organization is sent as "enduser". Modes other than Standard and
		// Lite are sent as an empty string.
		string pageStr = page == DashboardPage.Organization ? "organization" : "enduser";

		string modeStr;
		switch (mode)
		{
			case DashboardMode.Mode.Standard:
				modeStr = "standard";
				break;
			case DashboardMode.Mode.Lite:
				modeStr = "lite";
				break;
			default:
				modeStr = "";
				break;
		}

		string authToken;
		// The cached mode is updated before the server call, so GetDashboardMode reflects the
		// change at once. While impersonating, the admin's info and token are used rather than the
		// end user's.
		if (AdminUserAuthData != null)
		{
			if (page == DashboardPage.Organization)
			{
				AdminUserInfo.Data.DashboardMode.organization = modeStr;
			}
			else
			{
				AdminUserInfo.Data.DashboardMode.enduser = modeStr;
			}
			authToken = AdminUserAuthData.access_token;
		}
		else
		{
			if (page == DashboardPage.Organization)
			{
				AllUserInfo.Data.DashboardMode.organization = modeStr;
			}
			else
			{
				AllUserInfo.Data.DashboardMode.enduser = modeStr;
			}

			authToken = AccessToken;
		}

		RunCoroutine(Singleton<DataEditManager>.Instance.SetDashboardMode(pageStr, modeStr, callback, authToken));
	}

	public DashboardMode.Mode GetDashboardMode()
	{
		return GetDashboardMode(PreviousDashPage);
	}

	public DashboardMode.Mode GetDashboardMode(DashboardPage page)
	{
		// The organisation page always reports Standard. Only the end-user page reads the stored
		// value.
		if (page == DashboardPage.Organization)
			return DashboardMode.Mode.Standard;

		var userInfo = AdminUserAuthData != null ? AdminUserInfo.Data : AllUserInfo.Data;

		var mode = (page == DashboardPage.Organization) ? userInfo.DashboardMode.organization : userInfo.DashboardMode.enduser;
		
		// Matching ignores case, so "LITE" gives Lite. A null or unknown value gives None.
		switch ((mode ?? "").ToLower())
		{
			case "lite":
				return DashboardMode.Mode.Lite;
			case "standard":
				return DashboardMode.Mode.Standard;
			default:
				return DashboardMode.Mode.None;
		}
	}
	/// <summary>
	/// Holds the organisation id from the last GetUserInfo response. Logout does not reset it, so
	/// OpenTrainingInfo is kept across logins within the same organisation.
	/// </summary>
	string _previousOrgId = "";

    /// <summary>
    /// When this is assigned in the inspector, Start skips login and loads warm-up training.
    /// </summary>
    [Header("Custom Build")]
    public GameObject TrainingSetupDemo;
}
