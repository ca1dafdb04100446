/*
 * Serializable session summary for the distraction task: exposures per trial and total exposures.
 */
using System;

[Serializable]
public class DistractionResultsSessionData
{
    public int iExposuresPerTrials;
    public int iTotalExposures;
}
