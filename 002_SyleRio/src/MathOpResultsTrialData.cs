/*
 * Serializable record of MathOp results: a success flag, four integer totals and a list of
 * MathOpTrialData entries.
 */
using System.Collections.Generic;

[System.Serializable]
public class MathOpResultsTrialData
{
    public bool                      bIsSuccess;
    public int                       iTotalOps;
    public int                       iExposureTime;
    public int                       iTotalAnswered;
    public int                       iTotalCorrect;
    /// <summary>
    /// Starts as an empty list, so entries can be added without creating it first.
    /// </summary>
    public List<MathOpTrialData>     Data = new List<MathOpTrialData>();   
}
