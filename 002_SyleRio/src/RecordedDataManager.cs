using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// This class is in charge of handling the recorded data from the current session, per trial and per session.
/// It also handles uploading all the data to our database.
/// </summary>
public class RecordedDataManager : MonoBehaviour {

    #region private members

    private DataManager _dataManager;

    /// <summary>
    /// Number of failed uploads tolerated in a row; reaching it sets _isFailedToUpload and stops
    /// retrying. The counter resets to 0 after any successful trial or session upload, so five
    /// consecutive failures end the chain.
    /// </summary>
    private const int _maxUploadAttempt = 5;

    private RecordedData _recordedData;

    /// <summary>
    /// Trials wait here until uploaded in order; the head stays queued until its upload succeeds,
    /// so what CacheSession copies is only the unsent trials.
    /// </summary>
    private Queue<TrialData> _trialsQueue;
    /// <summary>
    /// Sequential index stamped onto each trial as it is submitted; it restarts at 0 only when the
    /// queue is first created.
    /// </summary>
    private int _trialIndex;

    private CapturedData _sessionData;

    /// <summary>
    /// Once true, UploadTrialAndSessionData does nothing more, so trials submitted after the
    /// session upload are never sent.
    /// </summary>
    private bool _isSessionUploaded;
    private bool _isFailedToUpload;
    private bool _isUploadInProgress;
    private int _uploadAttempt;

    #endregion

    #region public methods

    public RecordedDataManager.UserInfoData UserInfo;

    public class UserInfoData
    {
        public string Purpose;
        public string DOB;
        public string Gender;
        public string Cognition;
    }

    private void Start()
    {
        _dataManager = Singleton<DataManager>.Instance;
        // EAD results and EAD answer arrays are paired by list position in FormatResults, so both
        // lists start empty together.
        _recordedData = new RecordedData()
        {
            EADResults = new List<EADResults>(),
            EADAnswers = new List<EADAnswer[]>()
        };
    }
    
    /// <summary>
    /// Sends api request to let the server know a session has begun.
    /// </summary>
    /// <param name="data">The recorded data containing the relevant session information</param>
    public void SubmitVelvoLioSessionInProgress(RecordedData data)
    {
        SessionTrialData sessionTrialData = new SessionTrialData();
        sessionTrialData.SessionID = data.SessionID;
        sessionTrialData.dDateRun = data.dDateRun;
        sessionTrialData.sDateRunTimezone = data.sDateRunTimezone;
        sessionTrialData.IsAssessment = data.IsAssessment;
        sessionTrialData.IsGuidedProgram = data.IsGuidedProgram;
        sessionTrialData.sNTP = data.sNTP;
        sessionTrialData.sNTPPh = data.sNTPPh;
        sessionTrialData.sNTe = data.sNTe;
        sessionTrialData.sTrialMode = data.sTrialMode;
        sessionTrialData.sRenderingMode = data.sRenderingMode;
        sessionTrialData.iTrials = data.iTrials;
        sessionTrialData.iObjects = data.iObjects;
        sessionTrialData.iTargets = data.iTargets;
        sessionTrialData.fTrialDuration = data.fTrialDuration;
        // A positive speed override takes precedence over the exercise's initial speed; zero or
        // negative means no override.
        sessionTrialData.fInitialSpeed = _dataManager.CurrentSelectedData.fSpeedOverride > 0 ?
            _dataManager.CurrentSelectedData.fSpeedOverride : _dataManager.CurrentSelectedData.fInitial_Speed;
        sessionTrialData.bOpenTraining = data.bOpenTraining;

        // Must run before any SubmitTrialData call, since that method enqueues into _trialsQueue
        // without a null check.
        if (_trialsQueue == null)
        {
            _trialIndex = 0;
            _trialsQueue = new Queue<TrialData>();
        }

        // The response is ignored; a failure here does not block trial or session uploads.
        _dataManager.RunCoroutine(APIUtils.POST_API_Call<GenericResponse>(_dataManager, "enduser/SetUserVelvoLioInProgress",
            JsonUtility.ToJson(sessionTrialData), null, response => {}));
    }

    //Saves the data from the recorded session data to the locally stored Recorded Data
    public void SaveTrialData(RecordedData recordedData)
    {
        _recordedData.NTeTemplate = recordedData.NTeTemplate;
        _recordedData.recordedTrialsList = recordedData.recordedTrialsList;
        _recordedData.recordedSession = recordedData.recordedSession;
        _recordedData.fInitialSpeed = recordedData.fInitialSpeed;

        // 8/5 data
        _recordedData.fTotalTime = recordedData.fTotalTime;
        _recordedData.fFeedbackTime = recordedData.fFeedbackTime;
        _recordedData.fIndexTime = recordedData.fIndexTime;
        _recordedData.Pauses = recordedData.Pauses;

        // Exergame data
        _recordedData.StroopResults = recordedData.StroopResults;
        _recordedData.MathOpResults = recordedData.MathOpResults;
        _recordedData.ReactResults = recordedData.ReactResults;
        _recordedData.ImpulseResults = recordedData.ImpulseResults;
        _recordedData.MemoryResults = recordedData.MemoryResults;
        _recordedData.DistractionResults = recordedData.DistractionResults;
    }

    /// <summary>
    /// Saves EAD results and metadata to be formatted and uploaded later
    /// </summary>
    /// <param name="isExerciseEAD">Whether or not this EAD is for an exercise's TLX</param>
    /// <param name="instance">The EAD instance</param>
    /// <param name="title">The EAD title</param>
    /// <param name="date">The EAD date</param>
    /// <param name="trialId">The ID of the trial that immediately preceded the EAD</param>
    /// <param name="dataType">The type of data contained in this EAD</param>
    /// <param name="chosenNTe">The NTe at the time the EAD was answered (useful for adaptive questionnaires where the NTe may change)</param>
    public void SaveEADResults(bool isExerciseEAD, string instance, string title, DateTime date, string trialId,
        int dataType, string chosenNTe, bool isOpenTraining)
    {
        // In open training the program fields are sent as empty strings instead of being read from
        // NextSessionInfo.
        EADResults eadResults = new EADResults
        {
            Instance = instance,
            Title = title,
            Date = date.ToStringAPI(),
            SessionId = _dataManager.CurrentSessionID,
            TrialId = trialId,
            DataType = dataType,
            NTP = isOpenTraining ? "" : _dataManager.NextSessionInfo.Data.CurrentProgramInfo.sCurrentNTP,
            NTPPH = isOpenTraining ? "" : _dataManager.NextSessionInfo.Data.CurrentProgramInfo.sCurrentNTPPh,
            NTSG = isOpenTraining ? "" : _dataManager.NextSessionInfo.Data.CurrentProgramInfo.sCurrentNTSG,
            NTE = chosenNTe
        };

        // Only one exercise EAD is kept (a later call replaces it), while general EADs accumulate.
        if (isExerciseEAD)
            _recordedData.ExerciseEADResults = eadResults;
        else
            _recordedData.EADResults.Add(eadResults);
    }

    /// <summary>
    /// Saves EAD answers to be formatted and uploaded later
    /// </summary>
    /// <param name="answers"></param>
    public void SaveEADAnswers(EADAnswer[] answers)
    {
        _recordedData.EADAnswers.Add(answers);
    }

    /// <summary>
    /// Saves the entered session description to be uploaded later
    /// </summary>
    /// <param name="sessionComment"></param>
    public void SaveSessionComment(string sessionComment)
    {
        // Requires SaveTrialData to have supplied recordedSession first.
        _recordedData.recordedSession.sComment = sessionComment;
    }

    public void SaveOpenTraining(bool isOpenTraining, DualTask dualTask)
    {
        _recordedData.recordedSession.bOpenTraining = isOpenTraining;
        _recordedData.recordedSession.sDualTask = dualTask != null ? dualTask.Instance : "";
    }

    /// <summary>
    /// Saves the NTTA answers
    /// </summary>
    /// <param name="answers"></param>
    public void SaveNTTAAnswers(NTTAAnswer[] answers)
    {
        _recordedData.NTTAAnswers = answers;
    }

    public int GetCorrectNTTAAnswers()
    {
        if (_recordedData.NTTAAnswers == null)
            return 0;

        return _recordedData.NTTAAnswers.Count(e => e.Correct);
    }

    public int GetTotalNTTAAnswers()
    {
        if (_recordedData.NTTAAnswers == null)
            return 0;

        return _recordedData.NTTAAnswers.Length;
    }
    
    /// <summary>
    /// Formats data so it is consistent with what the API expects
    /// </summary>
    private void FormatResults()
    {
        // Relies on EADAnswers having at least as many entries as EADResults, matched by index; a
        // result saved without its answers throws here.
        for (int i = 0; i < _recordedData.EADResults.Count; i++)
        {
            _recordedData.EADResults[i].Answers = FormatEADAnswers(_recordedData.EADAnswers[i]);
        }
        if (_recordedData.ExerciseEADResults != null)
        {
            // The exercise EAD carries no questionnaire answers, only the NTTA block, so its
            // Answers become "{}".
            _recordedData.ExerciseEADResults.Answers = FormatEADAnswers(null);
            _recordedData.ExerciseEADResults.NTTA = FormatNTTAAnswers(_recordedData.NTTAAnswers);
        }
        FormatCapturedData();
    }

    /// <summary>
    /// Formats and stores captured data
    /// </summary>
    public void FormatCapturedData()
    {
        _dataManager.CapturedSessions = _recordedData.recordedTrialsList.ToArray();
        _dataManager.Captured_Data.NTeTemplate = _recordedData.NTeTemplate;
        _dataManager.Captured_Data.Session = _recordedData.recordedSession;
        _dataManager.Captured_Data.fInitialSpeed = _recordedData.fInitialSpeed;

        // 8/5 data
        _dataManager.Captured_Data.fTotalTime = _recordedData.fTotalTime;
        _dataManager.Captured_Data.fIndexTime = _recordedData.fIndexTime;
        _dataManager.Captured_Data.fFeedbackTime = _recordedData.fFeedbackTime;
        _dataManager.Captured_Data.Pauses = _recordedData.Pauses;

        // Exergame data
        _dataManager.Captured_Data.StroopResults = _recordedData.StroopResults;
        _dataManager.Captured_Data.MathOpResults = _recordedData.MathOpResults;
        _dataManager.Captured_Data.ReactResults = _recordedData.ReactResults;
        _dataManager.Captured_Data.ImpulseResults = _recordedData.ImpulseResults;
        _dataManager.Captured_Data.MemoryResults = _recordedData.MemoryResults;
        _dataManager.Captured_Data.DistractionResults = _recordedData.DistractionResults;
    }

    /// <summary>
    /// Starts uploading the given trial data
    /// </summary>
    /// <param name="trialData">The current trial data to upload</param>
    public void SubmitTrialData(TrialData trialData)
    {
        // The index is assigned before enqueueing so retries keep the same value.
        trialData.iTrialIndex = _trialIndex++;
        _trialsQueue.Enqueue(trialData);
        UploadTrialAndSessionData();
    }

    /// <summary>
    /// Starts uploading the session data in local memory
    /// </summary>
    public void SubmitSessionData()
    {
        _sessionData = _dataManager.Captured_Data;
        UploadTrialAndSessionData();
    }

    /// <summary>
    /// Attempts to upload locally stored trial and session data
    /// </summary>
    private void UploadTrialAndSessionData()
    {
        // Only one request runs at a time; trials always go before the session, and nothing is
        // sent after the session succeeds.
        if (_isUploadInProgress || _isSessionUploaded || (_trialsQueue.Count == 0 && _sessionData == null))
            return;

        _isUploadInProgress = true;
        // Clearing the failure flag lets a later submit restart uploading after retries ran out,
        // with the attempt counter carried over.
        _isFailedToUpload = false;

        bool isUploadingTrial = _trialsQueue.Count > 0;
        if (isUploadingTrial)
            UploadTrial();
        else
            UploadSession();
    }

    /// <summary>
    /// Starts the upload of the current trial data
    /// </summary>
    private void UploadTrial()
    {
        // Peek, not Dequeue: the trial stays at the head until the server accepts it, so a failed
        // upload retries the same trial.
        TrialData trialData = _trialsQueue.Peek();
        _dataManager.RunCoroutine(UploadTrialData(trialData, isSuccess =>
        {
            _isUploadInProgress = false;
            if (isSuccess)
            {
                _uploadAttempt = 0;
                _trialsQueue.Dequeue();
                UploadTrialAndSessionData();
            }
            else
            {
                TryDataReupload();
            }
        }));
    }

    /// <summary>
    /// Starts the upload of the session data
    /// </summary>
    private void UploadSession()
    {
        _dataManager.RunCoroutine(APIUtils.POST_API_Call<GenericResponse>(_dataManager, "enduser/SetUserVelvoLioResults",
            JsonUtility.ToJson(_sessionData), null,
            response =>
            {
                _isUploadInProgress = false;
                // A "Fail" whose message contains "already" means the server already has this
                // session, so it counts as success to avoid retrying a duplicate.
                if (response.Result == "Success" ||
                    (response.Result == "Fail" && response.Message.ToLower().Contains("already")))
                {
                    _uploadAttempt = 0;
                    _isSessionUploaded = true;
                }
                else
                {
                    TryDataReupload();
                }
            },
            response =>
            {
                _isUploadInProgress = false;
                TryDataReupload();
            }, false));
    }

    /// <summary>
    /// Edits user to upload plan purpose and date of birth after adaptive questionnaire has been answered
    /// </summary>
    public void UploadAdaptiveQuestionnaireData()
    {
        var userInfo = new UserInfo(_dataManager.AllUserInfo.Data);

        userInfo.sEmail = "";
        userInfo.Purpose = UserInfo.Purpose;
        userInfo.Gender = UserInfo.Gender;
        userInfo.Cognition = UserInfo.Cognition;
        userInfo.DOB = UserInfo.DOB;
        StartCoroutine(Singleton<DataEditManager>.Instance.EditUser(userInfo, result =>
        {
            if (result.Result == "Success" || result.Data == "Success")
            {
                _dataManager.AllUserInfo.Data.Copy(userInfo);
                return;
            }

            NotificationsManager.ShowNotification(NotificationType.ERROR, result.Message);
        }));
    }

    /// <summary>
    /// Retries session or trial upload after a failure
    /// </summary>
    private void TryDataReupload()
    {
        _uploadAttempt++;
        // With a limit of 5, the fifth failure in a row stops retries; SaveCapturedData waits on
        // this flag.
        if (_uploadAttempt >= _maxUploadAttempt)
            _isFailedToUpload = true;
        else
            UploadTrialAndSessionData();
    }

    /// <summary>
    /// Sends up locally stored session results
    /// </summary>
    /// <param name="callback">Called with whether or not all data was uploaded successfully</param>
    public void SubmitRecordedData(Action<bool> callback)
    {
        FormatResults();
        _dataManager.RunCoroutine(SaveCapturedData(_dataManager.Captured_Data, _recordedData.EADResults,
            _recordedData.ExerciseEADResults, callback));
    }

    /// <summary>
    /// Caches session locally on the device. This is for when the internet connection is unavailable. The session will
    /// be uploaded next time the user is able to login with internet.
    /// </summary>
    /// <param name="callback"></param>
    public void CacheSession(Action callback)
    {
        FormatResults();
        LocalSessionManager.SaveLocally(new LocalSessionData
        {
            UserId = _dataManager.UserAuthData.user_id,
            OrgId = _dataManager.AllUserInfo.Data.sOrgId,
            CapturedData = _dataManager.Captured_Data,
            Trials = new List<TrialData>(_trialsQueue),
            EADResults = _recordedData.EADResults,
            ExerciseEAD = _recordedData.ExerciseEADResults
        });
        callback?.Invoke();
    }

    /// <summary>
    /// Formats session data in a csv format
    /// </summary>
    /// <returns>The session data formatted in a csv format</returns>
    public string GetSessionDataCSV()
    {
        FormatResults();
        // Trial numbers restart at 1 whenever the exercise or target count changes from the
        // previous row, e.g. NTe A/3 targets, A/3, B/3 gives trials 1, 2, 1.
        StringBuilder builder = new StringBuilder("Exercise,Trial,Targets,Correct Targets,Speed,Duration,Overload Score,RST,Score\n");

        int trialCount = 1;
        string lastNTe = "";
        int lastTargetCount = 0;

        for (int i = 0; i < _dataManager.CapturedSessions.Length; i++)
        {
            TrialData trial = _dataManager.CapturedSessions[i];
            if (lastNTe != trial.sNTe || lastTargetCount != trial.iTargets)
                trialCount = 1;
            lastNTe = trial.sNTe;
            lastTargetCount = trial.iTargets;
            string score = trial.fScore > 0 ? trial.fScore + " (staircase)" : "";
            // Only the part of sNTe before the first '-' is shown as the exercise name.
            builder.Append(
                $"{trial.sNTe.Split('-')[0]},{trialCount++},{trial.iTargets},{trial.iNumberOfCorrectSelections},{trial.fDifficultySpeed},{trial.fTrialDuration},{trial.fOverloadScore},{trial.fRunningSpeedThreshold},{score}\n");
        }

        SessionTrialData session = _dataManager.Captured_Data.Session;
        builder.Append(
            $"Results,,{session.iTargets},,{session.fDifficultySpeed},{session.fTrialDuration},,,{session.fScore} ({Math.Round(session.fScore * 0.7f, 2)} shown)");

        return builder.ToString();
    }

    /// <summary>
    /// Gets a JSON string of EAD answers
    /// </summary>
    /// <param name="answers"></param>
    /// <returns></returns>
    private string FormatEADAnswers(EADAnswer[] answers)
    {
        string ead = "{";
        answers ??= Array.Empty<EADAnswer>();
        for (int i = 0; i < answers.Length; i++)
        {
            ead += CreateJSONObject(answers[i].Instance, answers[i].Answer);
        }

        // Strips the trailing ", " left by CreateJSONObject; "{" alone has length 1 so an empty
        // list yields "{}".
        if (ead.Length > 2)
            ead = ead.Remove(ead.Length - 2);

        ead += "}";
        return ead;
    }

    /// <summary>
    /// Gets a JSON string of NTTA answers
    /// </summary>
    /// <param name="answers"></param>
    /// <returns></returns>
    private string FormatNTTAAnswers(NTTAAnswer[] answers)
    {
        int numCorrect = 0;
        string ntta = "{";
        answers ??= Array.Empty<NTTAAnswer>();
        for (int i = 0; i < answers.Length; i++)
        {
            if (answers[i].Correct)
                numCorrect++;

            string key = "ntta_" + answers[i].TrialNum + "_" + answers[i].QuestionId;
            ntta += CreateJSONObject(key, answers[i].Answer);
            ntta += CreateJSONObject(key + "_speed", answers[i].Speed);
            ntta += CreateJSONObject(key + "_correct", answers[i].Correct);
        }

        // These counts are always appended, so this object is never empty and the trailing ", " is
        // always removed.
        ntta += CreateJSONObject("NTTANumCorrect", numCorrect);
        ntta += CreateJSONObject("NTTANumQuestions", answers.Length);

        if (ntta.Length > 2)
            ntta = ntta.Remove(ntta.Length - 2);

        ntta += "}";
        return ntta;
    }

    /// <summary>
    /// Creates a string representing a simple JSON key/value pair
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    private string CreateJSONObject(string key, object value)
    {
        // Every value is written as a JSON string and nothing is escaped, so quotes or backslashes
        // in keys or values end up verbatim.
        return "\"" + key + "\":\"" + value + "\", ";
    }

    #endregion

    #region data upload requests
    /// <summary>
    /// Uploads trial data for the current trial and runs the given callback when complete
    /// </summary>
    /// <param name="trialData">Local recorded trial data </param>
    /// <param name="callback">Run when upload is finished and whether or not it was successful</param>
    public IEnumerator UploadTrialData(TrialData trialData, Action<bool> callback = null)
    {
        bool hasRunRequests = false;
        bool isSuccessful = false;
        _dataManager.RunCoroutine(APIUtils.POST_API_Call<GenericResponse>(_dataManager, "enduser/SaveTrialResults",
            JsonUtility.ToJson(trialData), null,
            response =>
            {
                if (response.Result == "Success" ||
                    (response.Result == "Fail" && response.Message.ToLower().Contains("already")))
                    isSuccessful = true;
                hasRunRequests = true;
            },
            response => { hasRunRequests = true; }, false));
        
        // Waits for both this callback and every other running API call to finish, so unrelated
        // requests delay the result.
        yield return new WaitUntil(() => APIUtils.RunningAPICalls == 0 & hasRunRequests);

        callback?.Invoke(isSuccessful);
    }

    /// <summary>
    /// Uploads all captured session data (what we use for internal session, trial, and hand-movement level statistics).
    /// There is also an API request for each EAD to upload the answers the user entered.
    /// </summary>
    /// <param name="capturedData">Captured session data</param>
    /// <param name="eadResults">EAD results for non-exercise-specific EADs</param>
    /// <param name="exerciseEAD">EAD results for exercise-specific EADs </param>
    /// <param name="callback">Run after all data has been uploaded and whether or not all data was successfully uploaded or cached</param>
    public IEnumerator SaveCapturedData(CapturedData capturedData, List<EADResults> eadResults,
        EADResults exerciseEAD, Action<bool> callback = null)
    {
        if (UserInfo != null)
            UploadAdaptiveQuestionnaireData();
        
        // Session data should always be uploaded first. If successful, no other data will be cached locally if it
        // cannot be uploaded.
        if (!_isSessionUploaded)
        {
            UploadTrialAndSessionData();
            // Blocks until the queue has drained and the session is accepted, or retries are
            // exhausted.
            yield return new WaitUntil(() => _isSessionUploaded || _isFailedToUpload);

            if (!_isSessionUploaded)
            {
                callback?.Invoke(false);
                yield break;
            }
        }

        // Comment and EAD uploads are sent only after the session succeeds; their results are
        // ignored and nothing is cached on their failure.
        if (!string.IsNullOrWhiteSpace(capturedData.Session.sComment))
        {
            SessionCommentData sessionCommentData = new SessionCommentData {sComment = capturedData.Session.sComment.Trim()};
            _dataManager.RunCoroutine(APIUtils.PUT_API_Call<GenericResponse>
                (_dataManager,"enduser/SetSessionComment&sessionId=" + capturedData.Session.SessionID,
                JsonUtility.ToJson(sessionCommentData), null, res => { }));
        }

        foreach (EADResults eadResult in eadResults)
        {
            _dataManager.RunCoroutine(APIUtils.POST_API_Call<GenericResponse>(_dataManager, "account/posteadresults",
                JsonUtility.ToJson(eadResult), null, res => { }));
        }

        if (exerciseEAD != null)
        {
            _dataManager.RunCoroutine(APIUtils.POST_API_Call<GenericResponse>(_dataManager, "account/posteadresults",
                JsonUtility.ToJson(exerciseEAD), null, res => { }));
        }

        // Callback reports true even if a comment or EAD request failed.
        yield return new WaitUntil(() => APIUtils.RunningAPICalls == 0);
        _dataManager.AllUserInfo.Data.LastSessionDate = DateTime.Now.ToStringAPI();
        callback?.Invoke(true);
    }
    
    #endregion
}
