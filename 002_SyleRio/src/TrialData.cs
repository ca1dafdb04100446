/*
 * Serializable record of one trial's results and settings: session id, trial index, run date and
 * timezone, and object and target counts. It also holds responses, mode flags, speeds, durations,
 * scores and per-test result strings. Most of the values are plain ints, floats, doubles, bools
 * and strings, and the per-test results are kept as strings rather than nested objects.
 */
using UnityEngine;
using System;

[Serializable]
public class TrialData 
{
	public string SessionID;
	public int iTrialIndex;
	public string dDateRun;
	public string sDateRunTimezone;
	public string sNTP;
	public string sNTPPh;
	public string sNTe;
	public string sRenderingMode;
	public int iObjects;
	public int iTargets;
    public int iTrials;
	public int iCorePlusTrials;
	public int iNumberOfCorrectSelections;
	public float fResponseTime;
	public bool bIsSuccess;
	public string sTrialMode;
	public bool bDynamic;
	public bool bSelective;
	public bool bDistribute;
	public float fTrialDuration;
	public double fDifficultySpeed;
	public string UserInput;
	public bool bOpticFlow;
	public float fOpticFlowSpeed;
	public float fBeamSpeed;
	public string StroopResults;
	public string MathOpResults;
	public string ReactResults;
	public string ImpulseResults;
	public string MemoryResults;
	public string DistractionResults;
	public double fScore;
	public string sNTTA_InstID;
	public double fCorePlusDuration;
	public int fSelectDuration;
	public float fIndexTime;  
    public float fOverloadScore;
	public float fRunningSpeedThreshold;
}
