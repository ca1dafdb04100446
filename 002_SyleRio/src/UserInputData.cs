/*
 * Serializable record of one user input: an integer target id, the input type, and a float time.
 */
using System;

[Serializable]
public class UserInputData
{
    public int sTargetId;
    public string sInputType;
    public float fTime;
}
