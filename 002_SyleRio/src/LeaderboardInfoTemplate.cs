/*
 * Defines a leaderboard response: Result and Message wrap a period label and an array of rows,
 * each flagged IsSelf and holding its values as strings.
 */
using System;

[Serializable]
public class LeaderboardInfo
{
    public LeaderboardData Data;
    public string Result;
    public string Message;
}

[Serializable]
public class LeaderboardData
{
    public string Period;
    public LeaderboardDataValue[] Values;
}

[Serializable]
public class LeaderboardDataValue
{
    public bool IsSelf;
    public string Name;
    public string Value;
    public string Targets;
    public string Duration;
    public string sNTe;
    public string dDateRun;
    public string sDateRunUTCOffset;
    public string sDateRunTimezone;
}
