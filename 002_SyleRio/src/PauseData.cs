/*
 * Serializable holder for two float times, fPauseTime and fResumeTime, with an empty constructor.
 */
using System;

[System.Serializable]
public class PauseData
{
    public float fPauseTime;
    public float fResumeTime;
    public PauseData()
    {
        
    }
}
