/*
 * Defines a license-status response whose data holds the amount, tax flag, remaining interval,
 * next recharge date, frequency, product and status.
 */
using System;

[Serializable]
public class LicenseStatus
{
    public LicenseStatusData Data;
    public string Result;
    public string Message;
}

[Serializable]
public class LicenseStatusData
{
    public float Amount;
    public bool IsTaxIncluded;
    public int RemainingInterval;
    public string NextRechargeDate;
    public int FrequencyCount;
    public string Frequency;
    public string ProductName;
    public string Status;
}
