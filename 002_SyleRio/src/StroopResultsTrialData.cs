/*
 * Serializable record of Stroop results; public fields let field-based serializers write and read
 * every member.
 */
using System.Collections.Generic;

[System.Serializable]
public class StroopResultsTrialData
{
    public bool                      bIsSuccess;
    public int                       iTotalWords;
    public int                       iTotalAnswered;
    public int                       iTotalCorrect;
    /// <summary>
    /// Starts as an empty list on construction.
    /// </summary>
    public List<StroopTrialData>     Data = new List<StroopTrialData>();   
}
