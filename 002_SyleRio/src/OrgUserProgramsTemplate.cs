/*
 * Defines the programs available to an organisation user: an NTP array with id, sequence and
 * title, plus iCurNTp and a guided-program flag.
 */
using System;

[Serializable]
public class OrgUserPrograms 
{
	public OrgUserProgramsData Data;
	public string Result;
	public string Message;
}

[Serializable]
public class OrgUserProgramsData
{
	public OrgNTP[] NTPs;
    public int iCurNTp;
    public bool IsGuidedProgram;
}

[Serializable]
public class OrgNTP
{
	public string NTp;
    public string Seq;
    public string sTitle;
    public bool IsGuidedProgram;
}
