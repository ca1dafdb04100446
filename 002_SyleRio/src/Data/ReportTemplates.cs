using System;

// Bodies of the PDF report service, sent with JsonUtility. The service reads lower-case keys, so
// the field names are lower case.

/// <summary>
/// name picks the report layout on the service.
/// </summary>
[Serializable]
public class ReportTemplate
{
    public string name;
}

[Serializable]
public class ReportBaselineWidgetDataTemplate
{
    public ReportTemplate template;
    public ReportBaselineWidgetData data;
}

[Serializable]
public class ReportBaselineWidgetData
{
    public string name;
    public string date;
    public string filter;
    public ReportBaselineWidgetIBCB averageSelectedUsers;
    public ReportBaselineWidgetIBCB orgData;
    public ReportBaselineWidgetIBCB[] sessions;
}

/// <summary>
/// ib is the initial baseline and cb the current one.
/// </summary>
[Serializable]
public class ReportBaselineWidgetIBCB
{
    public string name;
    public float ib;
    public float cb;
}

[Serializable]
public class ReportImprovementWidgetDataTemplate
{
    public ReportTemplate template;
    public ReportImprovementWidgetData data;
}

[Serializable]
public class ReportImprovementWidgetData
{
    public string name;
    public string date;
    public string filter;
    public ReportImprovementWidgetSession[] sessions;
}

[Serializable]
public class ReportImprovementWidgetSession
{
    public string name;
    public float value;
}

/// <summary>
/// data comes last: the caller strips the closing "}}" of the JSON to add the session points
/// inside data.
/// </summary>
[Serializable]
public class ReportUserProgressDataTemplate
{
    public ReportTemplate template;
    public ReportUserProgressData data;
}

/// <summary>
/// Every value is text as shown on the dashboard.
/// </summary>
[Serializable]
public class ReportUserProgressData
{
    public string name;
    public string date;
    public string filter;
    public ReportUserProgressDataStats stats;
    public string initialBaseline;
    public string currentBaseline;
}

[Serializable]
public class ReportUserProgressDataStats
{
    public string avgImprovement;
    public string lastScore;
    public string bestScore;
    public string highestSpeed;
    public string completedSessions;
}

[Serializable]
public class QuestionnaireExportDataTemplate
{
    public ReportTemplate template;
    public QuestionnaireExportData data;
}

[Serializable]
public class QuestionnaireExportData
{
    public QuestionnaireExportDataHeader header;
    public QuestionnaireExportDataQuestion[] questions;
}

[Serializable]
public class QuestionnaireExportDataHeader
{
    public int sessionNumber;
    public string sessionDate;
    public string exerciseType;
    public string name;
    public int targets;
    public int seconds;
    public string score;
}

/// <summary>
/// type is the layout, "linear-scale" or "text"; range is "min-max" for rangeint questions and ""
/// otherwise.
/// </summary>
[Serializable]
public class QuestionnaireExportDataQuestion
{
    public string type;
    public QuestionnaireExportDataQuestionLabel label;
    public string range;
    public string answer;
    public QuestionnaireExportDataQuestionAnswers[] answers;
}

[Serializable]
public class QuestionnaireExportDataQuestionLabel
{
    public int number;
    public string questionText;
}

/// <summary>
/// A linear scale: its end labels, the chosen value and every option.
/// </summary>
[Serializable]
public class QuestionnaireExportDataQuestionAnswers
{
    public string labelStart;
    public string labelEnd;
    public string selectedOption;
    public QuestionnaireExportDataQuestionAnswersOption[] options;
}

/// <summary>
/// optionClass is "selected" for the chosen option and "" for the others.
/// </summary>
[Serializable]
public class QuestionnaireExportDataQuestionAnswersOption
{
    public int option;
    public string optionClass;
}

[Serializable]
public class ReportProgressionWidgetDataTemplate
{
    public ReportTemplate template;
    public ReportProgressionWidgetData data;
}

[Serializable]
public class ReportProgressionWidgetData
{
    public string name;
    public string date;
    public string filter;
    public int[] sessionIndexes;
    public ReportProgressionWidgetSession[] sessions;
}

/// <summary>
/// series holds one score per session, in session order.
/// </summary>
[Serializable]
public class ReportProgressionWidgetSession
{
    public string name;
    public float[] series;
}
