/*
 * Serializable record for one distraction trial, holding only its type as a string.
 */
using System;

[Serializable]
public class DistractionTrialData
{
    public string sType;
}
