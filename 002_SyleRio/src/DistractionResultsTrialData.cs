/*
 * Serializable record of distraction results: one count, two strings and a list of
 * DistractionTrialData entries.
 */
using System.Collections.Generic;

[System.Serializable]
public class DistractionResultsTrialData
{
    public int                       iTotalExposures;
    public string                    sMode;
    public string                    sTypes;
    /// <summary>
    /// Starts as an empty list, so new instances accept Add calls.
    /// </summary>
    public List<DistractionTrialData> Data = new List<DistractionTrialData>();   
}
