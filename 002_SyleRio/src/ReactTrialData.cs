/*
 * Serializable record of one reaction trial: response time, input delay, input type, and success
 * flag.
 */
using System;

[Serializable]
public class ReactTrialData
{
    public float fResponseTime;
    public float fInputDelay;
    public string sInputType;
    public bool bIsSuccess;
}
