using System;

[Serializable]
public class CoachDataResult
{
    public CoachData Data;
    public string Result;
    public string Message;
}

/// <summary>
/// A user followed by the coach. Baseline users are not listed.
/// </summary>
[Serializable]
public class CoachUser
{
    public string Instance;
    public string FirstName;
    public string LastName;
    public string LastSessionDate;
    public bool Baseline;
    public CoachUserMilestone[] Milestones;
}

/// <summary>
/// A milestone one user reached. Date is an API date string.
/// </summary>
[Serializable]
public class CoachUserMilestone
{
    public string Id;
    public string Type;
    public string Value;
    public string Date;
}

/// <summary>
/// A user who reached a milestone, and when. Date is an API date string.
/// </summary>
[Serializable]
public class CoachMilestoneUser
{
    public string Instance;
    public string FirstName;
    public string LastName;
    public string Date;
}
