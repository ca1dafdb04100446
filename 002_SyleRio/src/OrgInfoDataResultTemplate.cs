/*
 * Models an organisation-info response: details, group and admin arrays, and a program list that
 * can be edited in place. AddOrEditProgram performs an upsert keyed on Instance by first calling
 * RemoveProgram and then appending, so an edited program moves to the end of the list. The other
 * types are plain serializable field holders.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class OrgInfoDataResult
{
    public OrgInfoData Data;
    public string Result;
    public string Message;
}

[Serializable]
public class OrgInfoData
{
    public OrgInfoDetails OrgDetails;
    public OrgInfoGroup[] OrgGroups;
    public OrgInfoAdmin[] OrgAdmins;
    public List<OrgInfoProgram> OrgPrograms;

    /// <summary>
    /// A null program throws when Instance is read. If program.Instance is null or blank,
    /// RemoveProgram removes nothing, so the entry is appended beside any others with the same id.
    /// </summary>
    public void AddOrEditProgram(OrgInfoProgram program)
    {
        // Lazy creation lets an object whose list was never set accept additions.
        if (OrgPrograms == null)
        {
            OrgPrograms = new List<OrgInfoProgram>();
        }

        // Remove duplicate first
        RemoveProgram(program.Instance);

        // Insert new program data
        OrgPrograms.Add(program);
    }

    /// <summary>
    /// Does nothing when the list is null or the id is null, empty or whitespace.
    /// </summary>
    public void RemoveProgram(string programId)
    {
        if (OrgPrograms != null && !String.IsNullOrWhiteSpace(programId))
        {
            // Removes every matching entry, not just the first; for example [A, B, A] with id A
            // becomes [B]. The comparison is ordinal and case-sensitive.
            OrgPrograms.RemoveAll(p => p.Instance == programId);
        }
    }
}

[Serializable]
public class OrgInfoDetails
{
    public string OrgName;
    public string ReferralId;
    public string IconPath;
    public string DefaultNTpInstance;
    public string DefaultGroupId;
    public string DefaultGroupName;
    public int DefaultTarget;
    public float DefaultThreshold;
    public int DefaultTrialDuration;
    public int NumUsers;
    public int NumInvites;
    public int NumGroups;
    public int NumAdmins;
    public int NumPrograms;
    public int MaxConcurrentLogins;
    public bool IsLocal;
    public string DefaultDashboardOption;
    public bool DefaultOpenTrainingOption;
    public bool IsOptInLeaderboard;
    public bool IsQuestionnaireBuilderEnabled;
    public bool IsGuidedProgram;
    public bool IsRestrictAdminTraining;
}

[Serializable]
public class OrgInfoGroup
{
    public string Instance;

    public string GroupName;
    public string Owner;
}

[Serializable]
public class OrgInfoAdmin
{
    public string Instance;

    public string FirstName;
    public string LastName;
    public string CurStatus;
}

[Serializable]
public class OrgInfoProgram
{
    public string Instance;

    public string sTitle;
    public string Category;
}
