/*
 * Serializable record of memory results: a success flag, four integer totals and a list of
 * MemoryTrialData entries.
 */
using System.Collections.Generic;

[System.Serializable]
public class MemoryResultsTrialData
{
    public bool                      bIsSuccess;
    public int                       iTotalShapes;
    public int                       iExposureTime;
    public int                       iTotalAnswered;
    public int                       iTotalCorrect;
    /// <summary>
    /// Starts as an empty list, so entries can be added without creating it first.
    /// </summary>
    public List<MemoryTrialData>     Data = new List<MemoryTrialData>();   
}
