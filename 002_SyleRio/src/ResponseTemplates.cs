/*
 * Collects response models for several endpoints: a generic envelope whose Data is a plain string,
 * a user-import result, and individual session statistics. Beyond plain fields, the statistics
 * types have three helpers: IndividualStatData picks the first non-empty dual-task trial-result
 * array, Info takes the largest average response time over its per-task summaries, and
 * DualTaskTrialResults averages the response times of its entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


[Serializable]
public class GenericResponse
{
    /// <summary>
    /// Data is a raw string here, unlike the typed Data fields in the other envelopes.
    /// </summary>
    public string Data;
    public string Result;
    public string Message;
}

[Serializable]
public class ImportUsersResponse
{
    public ImportUsersResponseData Data;
    public string Result;
    public string Message;
}

[Serializable]
public class ImportUsersResponseData
{
    public string Type;
    public ImportUsersCSV[] CSVOutput;
    /// <summary>
    /// Count of rows not imported, reported alongside the CSVOutput rows.
    /// </summary>
    public int NbOfUsersNotAdded;
}

[Serializable]
public class ImportUsersCSV
{
    public string FirstName;
    public string LastName;
    public string UserId;
    public string Password;
    public string DownloadUrl;
}

[Serializable]
public class IndividualStatInfo
{
    public IndividualStatData Data;
    public string Result;
    public string Message;
}

[Serializable]
public class IndividualStatData
{
    public string SessionId;
    public Stat Stats;
    public Info Info;
    public float[] TrialsSpeed;
    public int[] PerfectTrials;
    public int[] NearMiss;
    public int[] SignificantMiss;
    /// <summary>
    /// A List&lt;float&gt;, while the other per-trial series are arrays.
    /// </summary>
    public List<float> TrialsResponseTime;
    public Spider Spider;
    public Achievement[] Achievements;
    public string TrainerComment;  
    public string TrainerCommentState;
    public DualTaskTrialResults[] StroopResults;
    public DualTaskTrialResults[] MathOpResults;
    public DualTaskTrialResults[] ReactResults;
    public DualTaskTrialResults[] ImpulseResults;
    public DualTaskTrialResults[] MemoryResults;
    public DualTaskTrialResults[] DistractionResults;

    //Method to get the valid result, get the first valid dual task results
    public DualTaskTrialResults[] GetDualTaskTrialResults()
    {
        // Checks the arrays in a fixed order: Stroop, MathOp, React, Impulse, Memory, Distraction.
        // A null or empty array is skipped; for example, with Stroop empty and MathOp holding 3
        // entries, MathOp is returned even if React also has data.
        if (StroopResults != null && StroopResults.Length > 0)
        {
            return StroopResults;
        }

        if (MathOpResults != null && MathOpResults.Length > 0)
        {
            return MathOpResults;
        }

        if (ReactResults != null && ReactResults.Length > 0)
        {
            return ReactResults;
        }

        if (ImpulseResults != null && ImpulseResults.Length > 0)
        {
            return ImpulseResults;
        }

        if (MemoryResults != null && MemoryResults.Length > 0)
        {
            return MemoryResults;
        }

        if (DistractionResults != null && DistractionResults.Length > 0)
        {
            return DistractionResults;
        }

        // Callers always get an array, never null, so Length and foreach work without a check.
        return new DualTaskTrialResults[0]; //empty array
    }

}

[Serializable]
public class Stat
{
    public float Score;
    public float FastestSuccess;
    public float LowestFailure;
    public float ConsistencyScore;
}

[Serializable]
public class Info
{
    public string Name;
    public string DualTask;
    public bool IsCustomDualTask;
    public int Duration;
    public int Targets;
    public string dDateRun;
    public string sDateRunTimezone;
    public string sDateRunUTCOffset;

    // For dual task results
    public DualTaskSessionResults StroopResults;
    public DualTaskSessionResults MathOpResults;
    public DualTaskSessionResults ReactResults;
    public DualTaskSessionResults ImpulseResults;
    public DualTaskSessionResults MemoryResults;
    public DualTaskSessionResults DistractionResults;

    /// <summary>
    /// Returns the largest of the five averages from Stroop through Memory; for example 0, 1.2, 0,
    /// 0.8, 0 gives 1.2. DistractionResults is not read, and each of the five objects must be
    /// non-null or the call throws.
    /// </summary>
    public float GetDualTaskAverageResponseTime()
    {
        return Mathf.Max(StroopResults.fAverageResponseTime,
                         MathOpResults.fAverageResponseTime,
                         ReactResults.fAverageResponseTime,
                         ImpulseResults.fAverageResponseTime,
                         MemoryResults.fAverageResponseTime);
    }
}

[Serializable]
public class Spider
{
    public SpiderInfo PerfectTrial;
    public SpiderInfo NearMiss;
    public SpiderInfo SignificantMiss;
}

[Serializable]
public class SpiderInfo
{
    /// <summary>
    /// Low, Threshold and High are ints, giving one band for each of the three Spider categories.
    /// </summary>
    public int Low;
    public int Threshold;
    public int High;
}

[Serializable]
public class Achievement
{
    public string Name;
    public string Description;
    public string Icon;
    public bool IsNear;
}

[Serializable]
public class DualTaskSessionResults
{
    public float fAverageResponseTime;
}

[Serializable]
public class DualTaskTrialResults
{
    public bool bIsSuccess;
    public DualTaskTrialResultsData[] Data;

    /// <summary>
    /// Copies each entry's fResponseTime into a list and delegates the averaging to the GetMean
    /// extension on List&lt;float&gt;. Data must be non-null, since foreach over a null array
    /// throws.
    /// </summary>
    public float GetAverageResponseTime()
    {
        List<float> responseTimes = new List<float>();
        foreach (DualTaskTrialResultsData d in Data)
        {
            responseTimes.Add(d.fResponseTime);
        }

        return responseTimes.GetMean();
    }
}

[Serializable]
public class DualTaskTrialResultsData
{
    public float fResponseTime;
}
