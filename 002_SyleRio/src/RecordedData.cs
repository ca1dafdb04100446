/*
 * Collects one run's settings and results in mutable properties and turns them into snapshot
 * records. Callers fill the properties for the current trial and then call SubmitTrial.
 * SubmitTrial copies the values into a new TrialData, appends it to recordedTrialsList, hands it
 * to the callback and clears the per-trial results. SubmitSession builds a SessionTrialData from
 * the same copy plus the session-only fields and stores it in recordedSession.
 * GetAverageResponseTime averages over the trials submitted so far.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class RecordedData 
{
  public string SessionID { get; set; }
  public string sNTP { get; set; }
  public string sNTPPh { get; set; }
  public string sNTe { get; set; }
  public string NTeTemplate { get; set; }
  public string sRenderingMode { get; set; }
  public string TargetSetting { get; set; }
  public int iObjects { get; set; }
  public string sTrialMode { get; set; }
  public float fResponseTime  { get; set; }
  public float fAverageResponseTime { get; set; }
  public int iTargets { get; set; }
  public int iTrials { get; set; }
  public bool bDynamic { get; set; }
  public bool bSelective { get; set; }
  public bool bDistribute { get; set; }

  public bool bOpticFlow { get; set; }
  public float fOpticFlowSpeed { get; set; }
  public float fBeamSpeed { get; set; }
  public float fTrialDuration { get; set; }
  public int fSelectDuration { get; set; }
  public string sNTTA_InstID { get; set; }
  public double fScore { get; set; }
  public double fCorePlusDuration { get; set; }

  public int iCorePlusTrials { get; set; }
  public int iNumberOfCorrectSelections { get; set; }
  public int iNumberOfTotalSelections { get; set; }
  public bool bIsSuccess { get; set; }
  public double fDifficultySpeed { get; set; }
  
  public float fNormAt1 { get; set; }
  public float fNormAt2 { get; set; }
  public float fNormAt3 { get; set; }
  public float fNormAt4 { get; set; }
  public string dDateRun { get; set; }   
  public string sDateRunTimezone { get; set; }

  public List<TrialData> recordedTrialsList { get; set; }
  public SessionTrialData recordedSession { get; set; }
  public List<int> CorrectSelectionList { get; set; }
  public List<EADResults> EADResults { get; set; }
  public EADResults ExerciseEADResults { get; set; }
  public List<EADAnswer[]> EADAnswers { get; set; }
  public NTTAAnswer[] NTTAAnswers { get; set; }
  public string sComment { get; set; }  

  public float fInitialSpeed { get; set; }     
  public float fTotalTime { get; set; }
  public float fIndexTime { get; set; }
  public float fFeedbackTime { get; set; }

  public bool IsAssessment { get; set; }
  public bool IsGuidedProgram { get; set; }
  public bool bOpenTraining { get; set; }

  public float fOverloadScore { get; set; }

  public float fRunningSpeedThreshold { get; set; }
  public string UserInput { get; set; }

  public string Pauses { get; set; }

  public string StroopResults { get; set; }
  public string MathOpResults { get; set; }
  public string ReactResults { get; set; }
  public string ImpulseResults { get; set; }
  public string MemoryResults { get; set; }
  public string DistractionResults { get; set; }

  /// <summary>
  /// Only these two lists are created here; EADResults, EADAnswers, NTTAAnswers and the other
  /// reference properties stay null until assigned.
  /// </summary>
  public RecordedData()
  {
    recordedTrialsList = new List<TrialData>();
    CorrectSelectionList = new List<int>();
  }

  /// <summary>
  /// submit the trial and do the trial data reset
  /// </summary>
  public void SubmitTrial(Action<TrialData> onSubmit)
  {
    // Stores the count before ResetTrialData zeroes it, so the list holds one entry per submitted
    // trial, in submission order.
    CorrectSelectionList.Add(iNumberOfCorrectSelections);

    // The copy reads the current property values, so this trial's results must be set before the
    // call.
    TrialData _trial_data = new TrialData();
    //set the trial data
    SetTrialData(ref _trial_data);

    // The trial is appended before the callback runs, so the callback already sees it in
    // recordedTrialsList.
    recordedTrialsList.Add(_trial_data);

    //invoke on submit delegate
    onSubmit.Invoke(_trial_data);

    // Only the four per-trial results are cleared; settings such as sNTP, iObjects or fBeamSpeed
    // carry over unchanged into the next trial.
    ResetTrialData();
  }

  public void SubmitSession()
  {
    // No trial is added to recordedTrialsList here, and any earlier recordedSession is replaced.
    SessionTrialData _session_data = new SessionTrialData();
    SetSessionData(ref _session_data);
    recordedSession = _session_data;

    ResetTrialData();
  }

  /// <summary>
  /// set a trial data 
  /// </summary>
  /// <param name="trial_data"></param>
  void SetTrialData(ref TrialData trial_data)
  {
    // Copies the shared settings and results field by field; NTeTemplate, TargetSetting and the
    // session-only values are not part of a trial record.
    trial_data.SessionID        = SessionID;
    trial_data.sNTP             = sNTP;
    trial_data.sNTPPh           = sNTPPh;
    trial_data.sNTe             = sNTe;
    trial_data.sRenderingMode   = sRenderingMode;    
    trial_data.iObjects         = iObjects;       
    trial_data.sTrialMode       = sTrialMode;
    trial_data.fResponseTime    = fResponseTime;        
    trial_data.iTargets         = iTargets; 
    trial_data.iTrials          = iTrials; 
    trial_data.bDynamic          = bDynamic;
    trial_data.bSelective       = bSelective;
    trial_data.bDistribute      = bDistribute;
    trial_data.bOpticFlow       = bOpticFlow;
    trial_data.fOpticFlowSpeed  = fOpticFlowSpeed;
    trial_data.fBeamSpeed       = fBeamSpeed;
    trial_data.StroopResults    = StroopResults;
    trial_data.MathOpResults    = MathOpResults;
    trial_data.ReactResults     = ReactResults;
    trial_data.ImpulseResults   = ImpulseResults;
    trial_data.MemoryResults    = MemoryResults;
    trial_data.DistractionResults = DistractionResults;
    trial_data.fTrialDuration   = fTrialDuration;
    trial_data.fSelectDuration  = fSelectDuration;  
    trial_data.sNTTA_InstID     = sNTTA_InstID;
    trial_data.fScore           = fScore;
    trial_data.fCorePlusDuration = fCorePlusDuration;   
    trial_data.iCorePlusTrials  = iCorePlusTrials; 
    trial_data.iNumberOfCorrectSelections = iNumberOfCorrectSelections; 
    trial_data.bIsSuccess       = bIsSuccess;
    trial_data.fDifficultySpeed = fDifficultySpeed; 
    // The timestamp comes from the clock at copy time, and the dDateRun property is not read,
    // while the timezone is taken from its property as set.
    trial_data.dDateRun         = DateTime.Now.ToStringAPI();
    trial_data.sDateRunTimezone = sDateRunTimezone;
    trial_data.fOverloadScore = fOverloadScore;
    trial_data.fRunningSpeedThreshold = fRunningSpeedThreshold;
    trial_data.UserInput = UserInput;
  }

  /// <summary>
  /// Sets the session data.
  /// </summary>
  /// <param name="session_data">Session data.</param>
  void SetSessionData(ref SessionTrialData session_data)
  {
    // The session starts from a fresh trial copy, including a new timestamp, and is passed through
    // the SessionTrialData constructor, so the fields below must be set after it.
    TrialData _trial_data = new TrialData();
    SetTrialData(ref _trial_data);
    //convert trial data to session data
    session_data              = new SessionTrialData(_trial_data);
    // These values are not computed here; fAverageResponseTime keeps whatever the caller assigned,
    // for example from GetAverageResponseTime.
    session_data.fAverageResponseTime = fAverageResponseTime;
    session_data.iNumberOfTotalSelections = iNumberOfTotalSelections;
    session_data.fNormAt1       = fNormAt1;
    session_data.fNormAt2       = fNormAt2; 
    session_data.fNormAt3       = fNormAt3; 
    session_data.fNormAt4       = fNormAt4;
    session_data.IsAssessment   = IsAssessment;
    session_data.IsGuidedProgram = IsGuidedProgram;
    session_data.bOpenTraining  = bOpenTraining;
    session_data.TargetSetting  = TargetSetting;
  }


  /// <summary>
  /// variables to reset for each trial data
  /// </summary>
  void ResetTrialData()
  {
    // These are the per-trial results, reset so that values from one trial cannot leak into the
    // next one's record.
    fDifficultySpeed = 0;
    fResponseTime = 0;
    iNumberOfCorrectSelections = 0;
    bIsSuccess = false;
  }

  public float GetAverageResponseTime()
  {
    // Sums fResponseTime over the stored trials; with trials of 1.5 and 2.5 the total is 4.0 and
    // the result is 2.0.
    float _fTotalResponseTime = 0;
    //get the average realtime response time through all response times
    for(int iTrial = 0; iTrial < recordedTrialsList.Count; iTrial++)
    {
      _fTotalResponseTime += recordedTrialsList[iTrial].fResponseTime;
    }

    // With no trials the method returns 0 and never divides, since the float division 0/0 would
    // give NaN.
    return recordedTrialsList.Count <= 0 ? 0 : _fTotalResponseTime/recordedTrialsList.Count;
  }
}
