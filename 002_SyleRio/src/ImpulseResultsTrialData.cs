/*
 * Serializable record of impulse results: two counts, a success flag and ImpulseTrialData entries.
 */
using System.Collections.Generic;

[System.Serializable]
public class ImpulseResultsTrialData
{
    public int                       iTotalExposures;
    public bool                      bIsSuccess;
    public int                       iTotalAnswered;
    /// <summary>
    /// Starts as an empty list on construction.
    /// </summary>
    public List<ImpulseTrialData>    Data = new List<ImpulseTrialData>();   
}
