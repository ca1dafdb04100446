/*
 * Groups a user id and organisation id with captured data, a trial list and EADResults records for
 * one session.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class LocalSessionData
{
    public string UserId;
    public string OrgId;
    public CapturedData CapturedData;
    public List<TrialData> Trials;
    public List<EADResults> EADResults;
    public EADResults ExerciseEAD;
}
