/*
 * Serializable record of one math-operation trial: both operands, the operator, the user's input
 * and its type, the timings, and whether it succeeded.
 */
using System;

[Serializable]
public class MathOpTrialData
{
    public bool bIsSuccess;
    public float fResponseTime;
    public float fInputDelay;
    public int iLeft;
    public int iRight;
    public string sOperator;
    public string sInput;
    public string sInputType;
}
