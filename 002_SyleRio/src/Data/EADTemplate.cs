using System;
using System.Collections.Generic;

[Serializable]
public class NextEADInfo
{
    public EAD Data;
    public string Result;
    public string Message;
}

/// <summary>
/// A questionnaire (EAD) with the pages shown before a session and those shown after it.
/// </summary>
[Serializable]
public class EAD
{
    public string Instance;
    public MultiLanguageText Title;
    public EADItem[] Preitems;
    public EADItem[] Postitems;
}

/// <summary>
/// One questionnaire page. Type is "QA" for questions and "DT" for the dual-task choice. The
/// builder reads the text and the sections of a new page at once, so they start empty.
/// </summary>
[Serializable]
public class EADItem
{
    public MultiLanguageText Title = new MultiLanguageText();
    public MultiLanguageText Desc = new MultiLanguageText();
    public string Type;
    public List<EADSubItem> Items = new List<EADSubItem>();
}

/// <summary>
/// A section of a page and its questions.
/// </summary>
[Serializable]
public class EADSubItem
{
    public MultiLanguageText Title = new MultiLanguageText();
    public List<EADQuestion> Items = new List<EADQuestion>();
}

/// <summary>
/// One question. Placeholder is optional and stays null when there is none.
/// </summary>
[Serializable]
public class EADQuestion
{
    public string Instance;
    public MultiLanguageText Title = new MultiLanguageText();
    public MultiLanguageText TitleSecondary = new MultiLanguageText();
    public MultiLanguageText Desc = new MultiLanguageText();
    public MultiLanguageText Placeholder;
    public bool IsOptional;
    public AnswerTemplateKey AnswerTemplateKey = new AnswerTemplateKey();
}

/// <summary>
/// How a question is answered. Type is the widget ("text", "select", "rangeint", ...), DataType
/// "integer" or "numeric" for numbers, and Min and Max are numbers kept as text, null when unset.
/// CorrectAnswer is the index of the right option, as text.
/// </summary>
[Serializable]
public class AnswerTemplateKey
{
    public string Type;
    public string DataType;
    public string Min;
    public string Max;
    public string CorrectAnswer;
    public List<AnswerItem> Items = new List<AnswerItem>();

    public bool TryGetMin(out int min)
    {
        return int.TryParse(Min, out min);
    }

    public bool TryGetMax(out int max)
    {
        return int.TryParse(Max, out max);
    }
}

/// <summary>
/// One option of a question. Sequence is 1-based, while a stored answer is the 0-based index.
/// </summary>
[Serializable]
public class AnswerItem
{
    public int Sequence;
    public MultiLanguageText Text = new MultiLanguageText();
    public MultiLanguageText Desc = new MultiLanguageText();
    public MultiLanguageText MediaURL = new MultiLanguageText();
}

/// <summary>
/// The answer given to one question, by question Instance.
/// </summary>
[Serializable]
public class EADAnswer
{
    public string Instance;
    public string Answer;
}

/// <summary>
/// The answer to one question asked during a trial (an NTTA trial).
/// </summary>
[Serializable]
public class NTTAAnswer
{
    public bool Correct;
    public int TrialNum;
    public string QuestionId;
    public string Answer;
    public float Speed;
}

/// <summary>
/// A questionnaire answered during a session, as sent to account/posteadresults. Answers and NTTA
/// are JSON objects written as text.
/// </summary>
[Serializable]
public class EADResults
{
    public string Instance;
    public string Title;
    public string Date;
    public string SessionId;
    public string TrialId;
    public int DataType;
    public string NTP;
    public string NTPPH;
    public string NTSG;
    public string NTE;
    public string Answers;
    public string NTTA;
}
