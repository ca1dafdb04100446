/*
 * Serializable session summary for the memory task: average timings, shape count and exposure
 * time, shapes per trial and in total, and the number answered and correct.
 */
using System;

[Serializable]
public class MemoryResultsSessionData
{
    public float fAverageResponseTime;
    public float fAverageInputDelay;
    public int iShapeCount;
    public int iExposureTime;
    public int iShapesPerTrials;
    public int iTotalShapes;
    public int iTotalAnswered;
    public int iTotalCorrect;
}
