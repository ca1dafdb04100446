/// <summary>
/// Plain data holder for training results. ScoreDisplayType chooses one of three score layouts and
/// defaults to ThreeTargets. The other fields hold a score title, text and totals, NT and NTTA
/// scores, and per-game average response times.
/// </summary>
public class TrainingResultsData 
{
    public enum ScoreDisplay 
    { 
        ThreeTargets, 
        CorrectSelections,  
        SuccessfulTrials  
    }

    //General
    public ScoreDisplay ScoreDisplayType = ScoreDisplay.ThreeTargets;

    public string ScoreTitle; 
    public string ScoreDescription; 
    public float Score;        
    public int ScoreTotal;      

    //NTT data
    public float NTScore;
    public float NTSpeed;
    //NTTA data
    public int NTTAScore;
    public int NTTAScoreTotal;

    //Data for Cog Games
    public float StroopAverageResponseTime;
    public float MathOpAverageResponseTime;
    public float ReactAverageResponseTime;
    public float ImpulseAverageResponseTime;
    public float MemoryAverageResponseTime;
} 
