/*
 * Defines NTTA entries with title, description and demo as MultiLanguageText, run-sequence
 * settings and an array of NTTATrial items, each with its own localized text, media, timing and
 * answer key.
 */
using System;

[Serializable]
public class NTTA
{
    public string Instance;
    public MultiLanguageText Title;
    public MultiLanguageText Desc;
    public MultiLanguageText Demo;
    public string RunSeq;
    public int SeqInterval;
    public float DispProb;
    public bool AnswerBeforeTargets;  
    public string MediaRenderMethod;
    public NTTATrial[] NTTATrials;
}

[Serializable]
public class NTTATrial
{
    public string Instance;
    public MultiLanguageText Title;
    public MultiLanguageText Desc;
    public string MediaURL;
    public string MediaType;
    public int AppearAfter;
    public int ActiveFor;
    public AnswerTemplateKey AnswerTemplateKey;
    public bool IsWarmup;
}
