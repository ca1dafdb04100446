/*
 * Serializable record of react results: two counts, a success flag and ReactTrialData entries.
 */
using System.Collections.Generic;

[System.Serializable]
public class ReactResultsTrialData
{
    public int                       iTotalExposures;
    public bool                      bIsSuccess;
    public int                       iTotalAnswered;
    /// <summary>
    /// Starts as an empty list on construction.
    /// </summary>
    public List<ReactTrialData>      Data = new List<ReactTrialData>();   
}
