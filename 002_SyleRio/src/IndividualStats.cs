/*
 * Shows one training session's statistics on a Unity stats page and can export that session's
 * questionnaire answers as a PDF. GetSessionStats fetches the session from the account API. Its
 * success callback fills the info texts, achievements, questionnaire blocks, trainer comment,
 * radar graph, success meters and response-time graphs, and stores the result, the short date and
 * the question and answer lists in fields. The toggle listeners added in Awake re-run
 * FilterExerciseResponseTimeGraph, which swaps between average-response strings precomputed during
 * the last load. DownloadQuestionnairePDF reads those stored fields, so a successful session load
 * with questionnaire data must come first.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class IndividualStats : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField]
    private GameObject _loader;
    [SerializeField]
    private TrainerCommentManager _trainerCommentManager;

    [Header("Information")]
    [SerializeField]
    private TMP_Text _infoName;
    [SerializeField]
    private TMP_Text _infoDualTask;
    [SerializeField]
    private TMP_Text _infoTargets;
    [SerializeField]
    private TMP_Text _infoDuration;
    [SerializeField]
    private TMP_Text _infoDate;

    [Header("Trainer Comment")]
    [SerializeField]
    private PopupEditTrainerComment _trainerCommentPopup;
    [SerializeField]
    private TogglePanel _trainerCommentTogglePanel;
    [SerializeField]
    private TMP_Text _trainerCommentPanelText;
    [SerializeField]
    private GameObject _trainerCommentSection;
    [SerializeField]
    private TMP_Text _trainerCommentLabel;
    [SerializeField]
    private Image _trainerCommentIcon;
    [SerializeField]
    private GameObject _trainerCommentArrow;
    [SerializeField]
    private Button _trainerCommentButton;
    [SerializeField]
    private Sprite _trainerCommentSpriteHidden;
    [SerializeField]
    private Sprite _trainerCommentSpriteRead;
    [SerializeField]
    private Sprite _trainerCommentSpriteUnread;

    [Header("Stats")]
    [SerializeField]
    private TMP_Text _statsScore;
    [SerializeField]
    private TMP_Text _statsConsistencyScore;
    [SerializeField]
    private TMP_Text _statsFastestSuccess;
    [SerializeField]
    private TMP_Text _statsLowestFailure;
    [SerializeField]
    private GameObject _statsContainer;

    [Header("Alt Stats")]
    [SerializeField]
    private TMP_Text _altStatsScore;
    [SerializeField]
    private TMP_Text _altStatsConsistencyScore;
    [SerializeField]
    private TMP_Text _altStatsFastestSuccess;
    [SerializeField]
    private TMP_Text _altStatsLowestFailure;
    [SerializeField]
    private GameObject _altStatsContainer;

    [Header("Achievements")]
    [SerializeField]
    private AchievementBox[] _achievementBoxes;

    [Header("Questionnaire")]
    [SerializeField]
    private GameObject _questionnaireSection;
    [SerializeField]
    private Transform _questionnaireBlockContainer;
    [SerializeField]
    private GameObject _questionnaireNoQuestions;
    [SerializeField]
    private GameObject _questionnaireDownload;
    /// <summary>
    /// Passed unchanged to every questionnaire block's Init call.
    /// </summary>
    [SerializeField]
    private Gradient _selectRangeGradient;
    [SerializeField]
    private Button _downloadPdfButton;
    [SerializeField]
    private GameObject _downloadPdfLoader;

    [Header("Trial Success")]
    [SerializeField] 
    private CustomRadarGraph _radarGraph;
    [SerializeField]
    private TrialSuccessMeter[] _trialSuccessMeters;

    [Header("Exercise Response Time")]
    [SerializeField]
    private PopulateGraphResponseTime _graphExerciseResponseTime;
    [SerializeField]
    private Toggle _perfectTrialsToggle;
    [SerializeField]
    private Toggle _nearMissesToggle;
    [SerializeField]
    private Toggle _significantMissesToggle;
    [SerializeField]
    private TMP_Text _exerciseAverageResponseText;

    [Header("DualTask Response Time")]
    [SerializeField]
    private GameObject _dualTaskSection;
    [SerializeField]
    private PopulateGraphResponseTime _graphDualTaskResponseTime;
    [SerializeField]
    private TMP_Text _dualTaskSuccessRateText;
    [SerializeField]
    private TMP_Text _dualTaskAverageResponseText;

    /// <summary>
    /// Incremented for each session request; a callback whose captured number no longer matches
    /// belongs to an older request and is dropped.
    /// </summary>
    private int _totalRequestCount = 0;
    /// <summary>
    /// Trial indices into the loaded response-time list, kept so the toggles can highlight points
    /// without another request.
    /// </summary>
    private int[] _perfectTrials;
    private int[] _nearMisses;
    private int[] _significantMisses;
    private string _exerciseAvgResponseStrBase;
    /// <summary>
    /// The default and per-category texts are built once per load, so a toggle change only swaps
    /// which string is shown.
    /// </summary>
    private string _exerciseAvgResponseStrDefault;
    private string _exerciseAvgResponseStrPerfectTrial;
    private string _exerciseAvgResponseStrNearMiss;
    private string _exerciseAvgResponseStrSignificantMiss;
    private string _dualTaskSuccessRateStrBase;
    private string _dualTaskAvgResponseStrBase;
    /// <summary>
    /// Built in the same order as questionnaireAnswers.Questions, so the PDF helpers use one index
    /// for both lists.
    /// </summary>
    private List<EADResultQuestion> questionnaireQuestions;
    private EADResultSession questionnaireAnswers;

    /// <summary>
    /// Guards the one-time activation of the info and comment elements on the first successful
    /// load.
    /// </summary>
    private bool _isFirstLoad = true;

    void Awake()
    {
        // Any toggle change re-evaluates all three toggles, not only the toggle that fired.
        _perfectTrialsToggle.onValueChanged.AddListener((isOn) => FilterExerciseResponseTimeGraph());
        _nearMissesToggle.onValueChanged.AddListener((isOn) => FilterExerciseResponseTimeGraph());
        _significantMissesToggle.onValueChanged.AddListener((isOn) => FilterExerciseResponseTimeGraph());

        // The templates must be saved before the Replace calls below, because once replaced the
        // texts no longer contain %VALUE%.
        if (_exerciseAvgResponseStrBase == null)
        {
            _exerciseAvgResponseStrBase = _exerciseAverageResponseText.text;
        }
        if (_dualTaskSuccessRateStrBase == null)
        {
            _dualTaskSuccessRateStrBase = _dualTaskSuccessRateText.text;
        }
        if (_dualTaskAvgResponseStrBase == null)
        {
            _dualTaskAvgResponseStrBase = _dualTaskAverageResponseText.text;
        }
        // Zero placeholders stay visible until a session finishes loading.
        _exerciseAverageResponseText.text = _exerciseAvgResponseStrBase.Replace("%VALUE%", "0.00");
        _dualTaskSuccessRateText.text = _dualTaskSuccessRateStrBase.Replace("%VALUE%", "0");
        _dualTaskAverageResponseText.text = _dualTaskAvgResponseStrBase.Replace("%VALUE%", "0.00");
        // The first layout depends on whether any questionnaire questions exist across all
        // results; each session load decides again from that session's own answers.
        UpdateStatsAndQuestionnairesLayouts(DataManager.Instance.AllEadResults.Data.Questions.Length > 0);
    }

    private void UpdateStatsAndQuestionnairesLayouts(bool showQuestionnaire)
    {
        // The alternate stats container and the questionnaire section are shown together, and the
        // plain stats container is shown only when they are hidden.
        _altStatsContainer.SetActive(showQuestionnaire);
        _questionnaireSection.SetActive(showQuestionnaire);
        _statsContainer.SetActive(!showQuestionnaire);
    }

    public void SwitchPageAndLoadStats(ChartAndGraph.GraphChartBase.GraphEventArgs args)
    {
        // The clicked point's x value is cast to int and used as the session number.
        GetSessionStats((int)args.Value.x);
    }

    public void GetSessionStats(int sessionNumber)
    {
        // The number as passed is kept for the PDF header and file name. For example, point x = 3
        // requests sessionNumber=2, but the PDF still says session 3.
        _sessionNumber = sessionNumber;
        sessionNumber -= 1; //Trying to sync stats graph and graph at the bottom of player profile (sessions start at 0)

        _loader.SetActive(true);
        // Captured per request so the callback can tell whether a newer request started while this
        // one was in flight.
        int currentRequest = ++_totalRequestCount;
        DataManager.Instance.RunCoroutine(APIUtils.GET_API_Call<IndividualStatInfo>(
            DataManager.Instance,
            "Account/GetIndividualSessionData&sessionNumber=" + sessionNumber.ToString(),
            (IndividualStatInfo result) =>
            {
                if (currentRequest != _totalRequestCount)
                    return;  // ignore the outdated result of session stats request
                _loader.SetActive(false);
                if (result.Result == "Success")
                {
                    _statInfo = result;

                    if (_isFirstLoad) 
                    {
                        _infoName.gameObject.SetActive(true);
                        _infoTargets.gameObject.SetActive(true);
                        _infoDuration.gameObject.SetActive(true);
                        _infoDate.gameObject.SetActive(true);

                        if (DataManager.Instance.AllEadResults.Data.Questions.Length > 0)
                        {
                            _altStatsScore.gameObject.SetActive(true);
                            _altStatsConsistencyScore.gameObject.SetActive(true);
                        }
                        // On the first load the comment section appears for an admin, or for
                        // anyone when the session has a non-blank comment; the arrow appears only
                        // for non-admins.
                        if (DataManager.Instance.AdminUserInfo != null || !string.IsNullOrWhiteSpace(_statInfo.Data.TrainerComment))
                        {
                            _trainerCommentArrow.gameObject.SetActive(DataManager.Instance.AdminUserInfo == null);
                            _trainerCommentSection.SetActive(true);
                        }

                        _isFirstLoad = false;
                    }

                    for (int i = 0; i < _achievementBoxes.Length; i++) 
                    {
                        if (i < result.Data.Achievements.Length)
                        {
                            _achievementBoxes[i].Show(result.Data.Achievements[i]);
                        }
                        else 
                        {
                            _achievementBoxes[i].Hide();
                        }
                    }

                    if (DataManager.Instance.AllEadResults.Data.Questions.Length > 0)
                    {
                        // The decremented number is matched against the session list, then the
                        // questionnaire results are found by comparing their Instance to the
                        // trimmed SessionID.
                        SessionData session = DataManager.Instance.SessionsData.Sessions.FirstOrDefault(s => s.SessionNumber == sessionNumber);
                        string sessionId = session.SessionID.Trim();
                        EADResultSession sessionQuestions = DataManager.Instance.AllEadResults.Data.Sessions.FirstOrDefault(s => s.Instance == sessionId);
                        questionnaireAnswers = sessionQuestions;
                        // A session without questionnaire results counts as zero questions. That
                        // switches back to the plain stats layout and shows the no-questions
                        // state.
                        int questionnaireQuestionsCount = sessionQuestions == null ? 0 : sessionQuestions.Questions.Length;
                        UpdateStatsAndQuestionnairesLayouts(questionnaireQuestionsCount > 0);
                        // Hides leftover blocks from an earlier session that had more questions;
                        // the loop below reactivates the blocks under the count.
                        for (int i = questionnaireQuestionsCount; i < _questionnaireBlockContainer.childCount; i++)
                        {
                            _questionnaireBlockContainer.GetChild(i).gameObject.SetActive(false);
                        }

                        if (questionnaireQuestionsCount > 0)
                        {
                            _questionnaireNoQuestions.SetActive(false);
                            _questionnaireDownload.SetActive(true);

                            string lastBlockTitle = "";
                            // Rebuilt for every session, so a PDF export reflects only the session
                            // loaded last.
                            questionnaireQuestions = new List<EADResultQuestion>();

                            for (int i = 0; i < questionnaireQuestionsCount; i++)
                            {
                                // Each answered question's definition is looked up by Instance in
                                // the global question list.
                                EADResultQuestion question = DataManager.Instance.AllEadResults.Data.Questions.FirstOrDefault(q => q.Instance == sessionQuestions.Questions[i].Instance);
                                questionnaireQuestions.Add(question);

                                GameObject block = _questionnaireBlockContainer.PoolFirstChildGameObject(i);
                                string titleCurrentText = question.EadTitle.GetCurrentLangText();
                                // Titles A, A, B give the blocks ("A", None), ("", Full) and ("B",
                                // Full), so a repeated title is blanked rather than shown again.
                                IndividualStatsQuestionnaireBlock.SeperatorMode seperatorMode;
                                if (i == 0)
                                {
                                    seperatorMode = IndividualStatsQuestionnaireBlock.SeperatorMode.None;
                                    lastBlockTitle = titleCurrentText;
                                }
                                else if (lastBlockTitle != titleCurrentText)
                                {
                                    seperatorMode = IndividualStatsQuestionnaireBlock.SeperatorMode.Full;
                                    lastBlockTitle = titleCurrentText;
                                }
                                else
                                {
                                    seperatorMode = IndividualStatsQuestionnaireBlock.SeperatorMode.Full;
                                    titleCurrentText = "";
                                }

                                // The answer passed is the raw answer string from the session
                                // result at the same index.
                                block.GetComponent<IndividualStatsQuestionnaireBlock>().Init(titleCurrentText, question, sessionQuestions.Questions[i].Answer, seperatorMode, _selectRangeGradient);
                                block.SetActive(true);
                            }
                        }
                        else
                        {
                            _questionnaireNoQuestions.SetActive(true);
                            _questionnaireDownload.SetActive(false);
                        }
                    }

                    // Receives the decremented number, which is also what marking the comment read
                    // sends on.
                    RenderTrainerComment(sessionNumber);

                    // The parsed run time is shifted by the stored UTC offset. For example, 10:00
                    // with offset "+02:00" is shown as 12:00 PM, and a negative offset shifts it
                    // back.
                    if (DateTime.TryParse(result.Data.Info.dDateRun, out DateTime sessionDateRun))
                    {
                        DateTimeOffset fixedDateRun = new DateTimeOffset(sessionDateRun);
                        // The leading plus is stripped before TimeSpan parsing, so "+05:30" is
                        // read as 5 hours 30 minutes.
                        if (result.Data.Info.sDateRunUTCOffset != null &&
                            TimeSpan.TryParse(result.Data.Info.sDateRunUTCOffset.Replace("+", ""), CultureInfo.InvariantCulture, out TimeSpan sessionOffset)
                        )
                        {
                            fixedDateRun = fixedDateRun.Add(sessionOffset);
                        }
                        _infoDate.text = fixedDateRun.ToDateStringPretty("MMM dd, yyyy") + " " + fixedDateRun.ToString("h:mm tt").ToUpper() + " " + MiscHelper.GetBestTimezoneFormat(result.Data.Info.sDateRunTimezone, result.Data.Info.sDateRunUTCOffset);
                        // The short date also feeds the PDF header and file name; it stays empty
                        // when the run date cannot be parsed.
                        _sessionDateShort = fixedDateRun.ToString("MM-dd-yyyy");
                    }
                    else
                    {
                        _infoDate.text = "";
                        _sessionDateShort = "";
                    }
                    
                    _infoName.text = result.Data.Info.Name;
                    // The plural suffix is added only for values above 1, so both 0 and 1 read
                    // "second" and "target".
                    _infoDuration.text = result.Data.Info.Duration.ToString() + " second" + (result.Data.Info.Duration > 1 ? "s" : "");
                    _infoTargets.text = result.Data.Info.Targets.ToString() + " target" + (result.Data.Info.Targets > 1 ? "s" : "");

                    if (!string.IsNullOrWhiteSpace(result.Data.Info.DualTask))
                    {
                        string dualTask = result.Data.Info.DualTask;
                        if (result.Data.Info.IsCustomDualTask)
                        {
                            // A custom dual task named "+Foo" is displayed as "+Custom: Foo".
                            dualTask = "+Custom: " + dualTask.TrimStart('+');
                        }
                        _infoDualTask.text = dualTask;
                        _infoDualTask.gameObject.SetActive(true);
                    }
                    else
                    {
                        _infoDualTask.gameObject.SetActive(false);
                    }

                    // Both stat sets are filled on every load, whichever container is visible, so
                    // a layout switch needs no refill.
                    _statsScore.text = result.Data.Stats.Score.ToDecimalFormat(2, 0);
                    _statsConsistencyScore.text = result.Data.Stats.ConsistencyScore.ToDecimalFormat(2, 0) + "%";
                    _statsFastestSuccess.text = result.Data.Stats.FastestSuccess.ToDecimalFormat(2, 0);
                    _statsLowestFailure.text = result.Data.Stats.LowestFailure.ToDecimalFormat(2, 0);

                    _altStatsScore.text = "Score: <b>" + result.Data.Stats.Score.ToDecimalFormat(2, 0) + "</b>";
                    _altStatsConsistencyScore.text = "Consistency Score: <b>" + result.Data.Stats.ConsistencyScore.ToDecimalFormat(2, 0) + "%</b>";
                    _altStatsFastestSuccess.text = result.Data.Stats.FastestSuccess.ToDecimalFormat(2, 0);
                    _altStatsLowestFailure.text = result.Data.Stats.LowestFailure.ToDecimalFormat(2, 0);

                    // High, threshold and low values of the three spider categories are handed to
                    // the radar graph under fixed string keys.
                    var radarMap = new Dictionary<string, int>(){
                        {"PTHigh", result.Data.Spider.PerfectTrial.High},
                        {"PTThreshold", result.Data.Spider.PerfectTrial.Threshold},
                        {"PTLow", result.Data.Spider.PerfectTrial.Low},

                        {"NMHigh", result.Data.Spider.NearMiss.High},
                        {"NMThreshold", result.Data.Spider.NearMiss.Threshold},
                        {"NMLow", result.Data.Spider.NearMiss.Low},

                        {"SMHigh", result.Data.Spider.SignificantMiss.High},
                        {"SMThreshold", result.Data.Spider.SignificantMiss.Threshold},
                        {"SMLow", result.Data.Spider.SignificantMiss.Low},
                    };
                    _radarGraph.Init(radarMap);

                    // Each meter receives its category's data plus the number of entries in
                    // TrialsSpeed as the total.
                    int trialSuccessCount = result.Data.TrialsSpeed.Length;
                    _trialSuccessMeters[0].Init(result.Data.Spider.PerfectTrial, trialSuccessCount);
                    _trialSuccessMeters[1].Init(result.Data.Spider.NearMiss, trialSuccessCount);
                    _trialSuccessMeters[2].Init(result.Data.Spider.SignificantMiss, trialSuccessCount);

                    // The graph's y maximum is the largest response time rounded up, e.g. 2.3
                    // gives 3; an empty list gives 0.
                    int exerciseRtYMax = result.Data.TrialsResponseTime.Count > 0 ? Mathf.CeilToInt(result.Data.TrialsResponseTime.Max()) : 0;
                    _graphExerciseResponseTime.AddPoints(result.Data.TrialsResponseTime, 0, exerciseRtYMax);

                    _perfectTrials = result.Data.PerfectTrials;
                    _nearMisses = result.Data.NearMiss;
                    _significantMisses = result.Data.SignificantMiss;

                    // The average across every trial, shown when no filter toggle is on.
                    _exerciseAvgResponseStrDefault = _exerciseAvgResponseStrBase.Replace("%VALUE%", result.Data.TrialsResponseTime.Count > 0 ? result.Data.TrialsResponseTime.Average().ToString("0.00") : "0.00");
                    _exerciseAverageResponseText.text = _exerciseAvgResponseStrDefault;

                    // Keeps the response times whose index appears in PerfectTrials. For example,
                    // times [1.0, 2.0, 3.0] with PerfectTrials [0, 2] give 2.00; an empty index
                    // list gives 0.
                    float avgPerfectRt = result.Data.PerfectTrials.Count() > 0 ? result.Data.TrialsResponseTime.Where((float e, int idx) => result.Data.PerfectTrials.Contains(idx)).Average() : 0;
                    _exerciseAvgResponseStrPerfectTrial = _exerciseAvgResponseStrBase.Replace("%VALUE%", avgPerfectRt.ToString("0.00"));

                    float avgNearMissRt = result.Data.NearMiss.Count() > 0 ? result.Data.TrialsResponseTime.Where((float e, int idx) => result.Data.NearMiss.Contains(idx)).Average() : 0;
                    _exerciseAvgResponseStrNearMiss = _exerciseAvgResponseStrBase.Replace("%VALUE%", avgNearMissRt.ToString("0.00"));

                    float avgSigMissRt = result.Data.SignificantMiss.Count() > 0 ? result.Data.TrialsResponseTime.Where((float e, int idx) => result.Data.SignificantMiss.Contains(idx)).Average() : 0;
                    _exerciseAvgResponseStrSignificantMiss = _exerciseAvgResponseStrBase.Replace("%VALUE%", avgSigMissRt.ToString("0.00"));

                    // Applies the current toggle state to the freshly loaded graph and strings.
                    FilterExerciseResponseTimeGraph();

                    // The dual-task section is only considered when DualTask is exactly "+Impulse"
                    // or "+React"; every other value hides it.
                    if (result.Data.Info.DualTask == "+Impulse" || result.Data.Info.DualTask == "+React")
                    {
                        List<float> dualTaskResponseTimes = GetDualTaskResponseTimes(result.Data.GetDualTaskTrialResults(), out float dualTaskAverageResponseTime);
                        if (dualTaskResponseTimes.Count > 0)
                        {
                            int dualY = dualTaskResponseTimes.Count > 0 ? Mathf.CeilToInt(dualTaskResponseTimes.Max()) : 0;
                            _graphDualTaskResponseTime.AddPoints(dualTaskResponseTimes, 0, dualY);

                            // The success rate is a fraction, multiplied by 100 before formatting;
                            // for example, 3 successes in 4 trials becomes 75.
                            float dualTaskSuccessRate = GetDualTaskSuccessRate(result.Data.GetDualTaskTrialResults());
                            _dualTaskSuccessRateText.text = _dualTaskSuccessRateStrBase.Replace("%VALUE%", (dualTaskSuccessRate * 100).ToDecimalFormat(0, 0));
                            _dualTaskAverageResponseText.text = _dualTaskAvgResponseStrBase.Replace("%VALUE%", dualTaskAverageResponseTime.ToDecimalFormat(2, 0, true));
                            _dualTaskSection.SetActive(true);
                        }
                        else
                        {
                            _dualTaskSection.SetActive(false);
                        }
                    }
                    else
                    {
                        _dualTaskSection.SetActive(false);
                    }
                }
            },
            (UnityWebRequest result) =>
            {
                // On failure only the loader is hidden; the texts and graphs keep whatever the
                // previous load put there.
                _loader.SetActive(false);
            }));
    }

    /// <summary>
    /// Maps a question to the PDF field type: "rangeselect" and "rangeint" give "linear-scale", and
    /// everything else gives "text".
    /// </summary>
    public string PDFGetQuestionType(EADResultQuestion question)
    {
        if (question.Type == "rangeselect" || question.Type == "rangeint")
        {
            return "linear-scale";
        }
        else if (question.Type == "rangeint")
        {
            return "range";
        }

        return "text";
    }

    /// <summary>
    /// Only "rangeint" questions get a range string, e.g. Min 1 and Max 10 give "1-10"; every other
    /// type gets an empty string.
    /// </summary>
    public string PDFGetQuestionRange(EADResultQuestion question)
    {
        if (question.Type == "rangeint")
        {
            return string.Format("{0}-{1}", question.Min, question.Max);
        }
        
        return "";
    }

    /// <summary>
    /// idx indexes questionnaireAnswers.Questions. This lines up with questionnaireQuestions
    /// because both follow the session's answer order, and the raw answer string is read according
    /// to the question type.
    /// </summary>
    public string PDFGetQuestionAnswer(EADResultQuestion question, int idx)
    {

        string answerStr = questionnaireAnswers.Questions[idx].Answer;

        if (question.Type == "rangedate")
        {
            // date ranges are separated by an actual comma, meaning our dates mess up, so replace the date-range seperator
            // and change it to a dash, other wise the PDF tries to do its own JSON parse on that commer leading to errors

            return answerStr.Replace(",", " - ");
        }

        // A multi-select answer holds comma-separated item indices. For example, "2,0" becomes the
        // texts of Items[2] and Items[0] joined by an HTML break.
        if (question.Type == "selectmulti")
        {
            Debug.Log("Val " + answerStr);

            return string.Join("<br/>", answerStr.Split(',').Select(id => // no trim, leave it intact to ensure parsing works
            {
                return question.Items[int.Parse(id)].Text.GetCurrentLangText();
            }));
        }
         
        // Answers that parse as numbers are interpreted by question type; other text keeps its
        // content, with newlines turned into HTML breaks.
        if (float.TryParse(answerStr, out float answerValue))
        {
            if (question.Type == "select" || question.Type == "list")
            {
                // Stored values are zero-based while Sequence starts at 1, so answer 0 selects the
                // item with Sequence 1.
                return question.Items.FirstOrDefault(i => i.Sequence == answerValue + 1).Text.GetCurrentLangText();
            }
            else if (question.Type == "boolean")
            {
                // Only the value 1 reads as "True"; any other number reads as "False".
                return answerValue == 1 ? "True" : "False";
            }
            else 
            {
                // Up to two decimals with trailing zeros dropped, e.g. 3.50 becomes "3.5".
                return answerValue.ToString("0.##");
            }
        }
        else
        {
            return answerStr.Replace("\n", "<br/>");
        }
    }

    /// <summary>
    /// Builds the option list for scale questions only; other types get an empty array.
    /// </summary>
    public QuestionnaireExportDataQuestionAnswers[] PDFGetQuestionAnswers(EADResultQuestion question, int idx)
    {
        List<QuestionnaireExportDataQuestionAnswers> finalResults = new List<QuestionnaireExportDataQuestionAnswers>();
        // A missing or non-numeric answer leaves answerValue at 0, so no option is marked unless
        // the range includes 0.
        float.TryParse(questionnaireAnswers.Questions[idx].Answer, out float answerValue);

        if (question.Type == "rangeselect" || question.Type == "rangeint")
        {
            List<QuestionnaireExportDataQuestionAnswersOption> options = new List<QuestionnaireExportDataQuestionAnswersOption>();

            // One option per integer from Min to Max inclusive. For example, Min 1, Max 5 and
            // answer 3 give five options with only the third marked "selected".
            for (int i = (int)question.Min; i <= (int)question.Max; i++)
            {
                options.Add(new QuestionnaireExportDataQuestionAnswersOption()
                {
                    option = i,
                    optionClass = answerValue == i ? "selected" : ""
                });
            }

            string[] splittedParts;
            // A "rangeselect" question uses its title and secondary title as end labels. A
            // "rangeint" question splits the secondary title on commas, so "Low,High" gives start
            // "Low" and end "High", and a missing part becomes "".
            if (question.Type == "rangeselect")
            {
                splittedParts = new string[] { question.Title.GetCurrentLangText(), question.TitleSecondary.GetCurrentLangText() };
            }
            else
            {
                splittedParts = question.TitleSecondary.GetCurrentLangText().Split(',');
            }

            finalResults.Add(new QuestionnaireExportDataQuestionAnswers()
            {
                labelStart = splittedParts.Length > 0 ? splittedParts[0] : "",
                labelEnd = splittedParts.Length > 1 ? splittedParts[1] : "",
                selectedOption = answerValue.ToString(),
                options = options.ToArray()
            });
        }

        return finalResults.ToArray();
    }

    /// <summary>
    /// Serializes the header and questions with JsonUtility and posts them to the report service.
    /// It relies on the session number, short date, stat result and question lists stored by the
    /// last successful GetSessionStats.
    /// </summary>
    public void DownloadQuestionnairePDF()
    {
        string payload = new StringBuilder(JsonUtility.ToJson(new QuestionnaireExportDataTemplate()
        { 
            template = new ReportTemplate()
            {
                name = "Questionnaires"
            },
            data = new QuestionnaireExportData()
            { 
                header = new QuestionnaireExportDataHeader()
                { 
                    sessionNumber = _sessionNumber,
                    sessionDate = _sessionDateShort,
                    exerciseType = _statInfo.Data.Info.Name,
                    name = DataManager.Instance.AllUserInfo.Data.sFirstName + " " + DataManager.Instance.AllUserInfo.Data.sLastName,
                    targets = _statInfo.Data.Info.Targets,
                    seconds = _statInfo.Data.Info.Duration,
                    score = _statInfo.Data.Stats.Score.ToDecimalFormat(2, 0)
                },
                questions = questionnaireQuestions.Select((question, idx) =>
                {
                    // questionText uses the short title for "rangeselect" questions, whose full
                    // title already serves as the scale's start label, and also whenever the full
                    // title is empty.
                    return new QuestionnaireExportDataQuestion()
                    {
                        type = PDFGetQuestionType(question),
                        label = new QuestionnaireExportDataQuestionLabel()
                        {
                            number = idx + 1,
                            questionText = (question.Type == "rangeselect" || string.IsNullOrEmpty(question.Title.GetCurrentLangText())) ? question.TitleShort.GetCurrentLangText() : question.Title.GetCurrentLangText()
                        },
                        range = PDFGetQuestionRange(question),
                        answer = PDFGetQuestionAnswer(question, idx),
                        answers = PDFGetQuestionAnswers(question, idx)
                    };
                }).ToArray()
            }
        })).ToString();

        StartCoroutine(APIUtils.POST_API_Call<byte[]>(
            null,
            "https://reports.training-reports.example/api/report",
            payload,
            null,
            (byte[] response) =>
            {
                // Session number and short date make the name, e.g. session 3 on 03-14-2024 gives
                // "VELVOLIO-Questionnaire-Session-3-03-14-2024.pdf".
                string fileName = string.Format("VELVOLIO-Questionnaire-Session-{0}-{1}.pdf", _sessionNumber, _sessionDateShort);
                // Holds the full target file path, not only the folder.
                string chosenFolder;

                // Windows uses the path KnownFolders returns for KnownFolder.Downloads; other
                // platforms use HOME followed by /Downloads.
                if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    //Get Windows Downloads folder
                    chosenFolder = KnownFolders.GetPath(KnownFolder.Downloads) + "/" + fileName;
                } else {
                    //Get Unix/OSX Equivalent (assumes non-NTFS-OS-XP)
                    chosenFolder = System.Environment.GetEnvironmentVariable("HOME") + "/Downloads/" + fileName;
                }

                try
                {                   
                    // Avoids overwriting: if name.pdf exists, it tries name-1.pdf, then strips
                    // "-1.pdf" and tries name-2.pdf, and so on until a free name is found.
                    int i = 1;
                    while (File.Exists(chosenFolder))
                    {
                        chosenFolder = chosenFolder.Replace("-" + (i - 1) + ".pdf", "").Replace(".pdf", "") + "-" + (i++) + ".pdf";
                    }
                    File.WriteAllBytes(chosenFolder, response);
                }
                catch (Exception)
                {
                    // Any exception while choosing or writing the path falls back to the
                    // application's persistent data folder under the plain file name.
                    chosenFolder = Application.persistentDataPath + "/" + fileName;
                    File.WriteAllBytes(chosenFolder, response);
                }

                // Opens the saved file at whichever path was finally written.
                OpenURL.OpenStatic(chosenFolder);

                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The questionnaire PDF has been saved to your Downloads folder.", 8);
                // Both the success and failure callbacks re-enable the button and hide the PDF
                // loader.
                _downloadPdfButton.interactable = true;
                _downloadPdfLoader.SetActive(false);
            }, 
            (UnityWebRequest request) =>
            {
                _downloadPdfButton.interactable = true;
                _downloadPdfLoader.SetActive(false);
            }, 
            false, 
            false));
    }

    int _sessionNumber;
    IndividualStatInfo _statInfo; //Have to save for PDF download
    string _sessionDateShort; //Have to save for PDF download

    /// <summary>
    /// Update the exercise response time graph
    /// </summary>
    private void FilterExerciseResponseTimeGraph()
    {
        // With every toggle off, all highlights are cleared and the overall average text is
        // restored.
        if (!_perfectTrialsToggle.isOn && !_nearMissesToggle.isOn && !_significantMissesToggle.isOn)
        {
            _graphExerciseResponseTime.ClearHighlightPoints(isShowPoints: true);
            _graphExerciseResponseTime.ClearHighlights();
            _exerciseAverageResponseText.text = _exerciseAvgResponseStrDefault;
        }
        else
        {
            // Only one category is highlighted at a time: perfect trials win over near misses, and
            // near misses over significant misses, when several toggles are on.
            int[] pointsToHighlight = new int[0];
            if (_perfectTrialsToggle.isOn)
            {
                pointsToHighlight = _perfectTrials;
                _exerciseAverageResponseText.text = _exerciseAvgResponseStrPerfectTrial;
            }
            else if (_nearMissesToggle.isOn)
            {
                pointsToHighlight = _nearMisses;
                _exerciseAverageResponseText.text = _exerciseAvgResponseStrNearMiss;
            }
            else if (_significantMissesToggle.isOn)
            {
                pointsToHighlight = _significantMisses;
                _exerciseAverageResponseText.text = _exerciseAvgResponseStrSignificantMiss;
            }
            _graphExerciseResponseTime.HighlightPoints(pointsToHighlight);
        }
    }

    /// <summary>
    /// Builds one graph value per trial. A successful trial contributes GetMean of its runs'
    /// response times, and a failed trial contributes 0. The out average is GetMean over the
    /// successful trials only, so failures lower the graph line but not the average.
    /// </summary>
    private List<float> GetDualTaskResponseTimes(DualTaskTrialResults[] trialResults, out float averageResponseTime)
    {
        List<float> trialTimes = new List<float>();
        List<float> successfulTrialTimes = new List<float>();

        for (int i = 0; i < trialResults.Length; i++)
        {
            if (trialResults[i].bIsSuccess)
            {
                List<float> dualRunTimes = new List<float>();
                for (int j = 0; j < trialResults[i].Data.Length; j++)
                {
                    dualRunTimes.Add(trialResults[i].Data[j].fResponseTime);
                }
                float avgRunTime = dualRunTimes.GetMean();
                trialTimes.Add(avgRunTime);
                successfulTrialTimes.Add(avgRunTime);
            }
            else
            {
                trialTimes.Add(0);
            }
        }

        averageResponseTime = successfulTrialTimes.GetMean();
        return trialTimes;
    }

    /// <summary>
    /// Counts successful trials and divides by the number of trials.
    /// </summary>
    private float GetDualTaskSuccessRate(DualTaskTrialResults[] trialResults)
    {
        float successRate = 0;
        for (int i = 0; i < trialResults.Length; i++)
        {
            successRate += trialResults[i].bIsSuccess == true ? 1 : 0;
        }
        return successRate / trialResults.Length;
    }

    private void RenderTrainerComment(int sessionNumber)
    {   
        // Clears earlier listeners so repeated session loads do not stack click handlers on the
        // same button.
        _trainerCommentButton.onClick.RemoveAllListeners();

        // Admins always see the section. The shown-to-user flag is true unless the state is
        // "hidden", and clicking opens the edit popup, whose callback re-renders the trainer view.
        if (DataManager.Instance.AdminUserInfo != null)
        {
            _trainerCommentSection.SetActive(true);
            RenderTrainerCommentTrainerView(_statInfo.Data.TrainerComment, _statInfo.Data.TrainerCommentState != "hidden");
            _trainerCommentButton.onClick.AddListener(() =>
            {
                _trainerCommentPopup.ShowPopup(_statInfo.Data.SessionId, _statInfo.Data.TrainerComment, _statInfo.Data.TrainerCommentState, (string comment, bool isShownToUser) =>
                {
                    RenderTrainerCommentTrainerView(comment, isShownToUser);
                });
            });
        }
        else if (!string.IsNullOrWhiteSpace(_statInfo.Data.TrainerComment) && _statInfo.Data.TrainerCommentState != "hidden")
        {
            // Non-admins see the comment only when it is non-blank and not hidden, with the icon
            // showing whether it was already read.
            _trainerCommentLabel.text = "Trainer Comment";
            _trainerCommentPanelText.text = _statInfo.Data.TrainerComment;
            _trainerCommentIcon.sprite = _statInfo.Data.TrainerCommentState == "read" ? _trainerCommentSpriteRead : _trainerCommentSpriteUnread;
            _trainerCommentSection.SetActive(true);

            _trainerCommentButton.onClick.AddListener(() =>
            {
                // The comment is marked read only when the toggle opens the panel, not when it
                // closes it.
                _trainerCommentTogglePanel.Toggle(out bool isActive);
                if (isActive)
                {
                    MarkCommentAsRead(sessionNumber);
                }
            });
        }
        else
        {
            // Non-admins with a blank or hidden comment get no comment section.
            _trainerCommentSection.SetActive(false);
        }
    }

    private void MarkCommentAsRead(int sessionNumber)
    {
        // Updates the local state before calling the manager, so later openings of the same
        // comment send nothing again.
        if (_statInfo.Data.TrainerCommentState != "read")
        {
            _statInfo.Data.TrainerCommentState = "read";
            _trainerCommentIcon.sprite = _trainerCommentSpriteRead;
            _trainerCommentManager.SetTrainerCommentAsRead(_statInfo.Data.SessionId, sessionNumber);
        }
    }

    private void RenderTrainerCommentTrainerView(string comment, bool isShownToUser)
    {
        // Writes the values into the stored result, so the next popup opens with them. A non-blank
        // comment becomes "unread" if shown to the user or "hidden" otherwise; a blank comment is
        // cleared, set to "unread" and shown with the hidden icon.
        if (!string.IsNullOrWhiteSpace(comment))
        {
            _trainerCommentLabel.text = "Modify your comment";
            _statInfo.Data.TrainerComment = comment;
            _statInfo.Data.TrainerCommentState = isShownToUser ? "unread" : "hidden";
            _trainerCommentIcon.sprite = isShownToUser ? _trainerCommentSpriteRead : _trainerCommentSpriteHidden;
        }
        else
        {
            _trainerCommentLabel.text = "Leave a comment";
            _statInfo.Data.TrainerComment = "";
            _statInfo.Data.TrainerCommentState = "unread";
            _trainerCommentIcon.sprite = _trainerCommentSpriteHidden;
        }
    }
}
