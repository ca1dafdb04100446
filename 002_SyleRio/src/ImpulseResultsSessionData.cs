/*
 * Serializable session summary for the impulse task: average response time and input delay,
 * exposure counts, the exposure rate as text, and the number answered.
 */
using System;

[Serializable]
public class ImpulseResultsSessionData
{
    public float fAverageResponseTime;
    public float fAverageInputDelay;
    public int iExposuresPerTrials;
    public string sExposuresRate;
    public int iTotalExposures;
    public int iTotalAnswered;
}
