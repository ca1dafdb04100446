/// <summary>
/// Serializable session summary for the Stroop task: average timings, words per trial and in total,
/// and the number answered and correct.
/// </summary>
[System.Serializable]
public class StroopResultsSessionData
{
    public float fAverageResponseTime;
    public float fAverageInputDelay;
    public int iWordsPerTrial;
    public int iTotalWords;
    public int iTotalAnswered;
    public int iTotalCorrect;
}
