/*
 * Serializable record of one memory trial: whether it was answered and succeeded, the timings, and
 * the input with its type.
 */
using System;

[Serializable]
public class MemoryTrialData
{
    public bool bIsSuccess;
    public bool bAnswered;
    public float fResponseTime;
    public float fInputDelay;
    public string sInput;
    public string sInputType;
}
