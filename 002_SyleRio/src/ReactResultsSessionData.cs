/*
 * Serializable session summary for the reaction task: average timings, exposures per trial, total
 * exposures, and the number answered.
 */
using System;

[Serializable]
public class ReactResultsSessionData
{
    public float fAverageResponseTime;
    public float fAverageInputDelay;
    public int iExposuresPerTrials;
    public int iTotalExposures;
    public int iTotalAnswered;
}
