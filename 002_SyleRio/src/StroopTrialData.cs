/*
 * Serializable record of one Stroop trial: the word shown, its color, the user's input, the
 * timings, and success.
 */
using System;

[Serializable]
public class StroopTrialData
{
    public bool bIsSuccess;
    public float fResponseTime;
    public float fInputDelay;
    public string sText;
    public string sColor;
    public string sInput;
}
