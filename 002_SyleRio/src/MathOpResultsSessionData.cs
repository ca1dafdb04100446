/*
 * Serializable session summary for the math-operation task: average timings, operation counts,
 * exposure time, and the number answered and correct.
 */
using System;

[Serializable]
public class MathOpResultsSessionData
{
    public float fAverageResponseTime;
    public float fAverageInputDelay;
    public int iOpsPerTrials;
    public int iTotalOps;
    public int iExposureTime;
    public int iTotalAnswered;
    public int iTotalCorrect;
}
