/*
 * Serializable record of one impulse trial: timings, the input type, whether input was expected,
 * and whether it succeeded.
 */
using System;

[Serializable]
public class ImpulseTrialData
{
    public float fResponseTime;
    public float fInputDelay;
    public string sInputType;
    public bool bIsExpectInput;
    public bool bIsSuccess;
}
