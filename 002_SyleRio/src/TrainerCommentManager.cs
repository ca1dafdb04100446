/*
 * Fetches the user's trainer comments, lists them in a header submenu with an unread count, and
 * makes each item jump to its session on the Home page graph. Start requests the comments and
 * builds one item for each comment whose session is stored locally, keyed by session number.
 * RefreshHeader recounts unread items after the build and after SetTrainerCommentAsRead. Clicking
 * an item closes the header menu, scrolls the graph toward the session and, one frame later,
 * clicks the session's dot to open the tooltip.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ChartAndGraph;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class TrainerCommentManager : MonoBehaviour
{
    public Dictionary<string, TrainerCommentInfo> TrainerCommentsChanged = new Dictionary<string, TrainerCommentInfo>();

    [Header("Setup")]
    [SerializeField] GraphChart _graphChart;
    [SerializeField] Toggle _headerMenuToggle;
    [SerializeField] Scrollbar _graphScrollbar;
    [SerializeField] AlertChild _alert;
    [SerializeField] SessionTooltip _sessionTooltip;    
    [SerializeField] TabSelector _pages;
    [SerializeField] LiteWidget _progressionWidget;

    [Header("Trainer Comment")]
    [SerializeField] Toggle _trainerCommentToggle;
    [SerializeField] TMP_Text _trainerCommentLabel;
    [SerializeField] Transform _trainerCommentSubItemContainer;
    [SerializeField] PlayUIAnimation _trainerCommentArrowAnim;
    [SerializeField] PlayUIAnimation _trainerCommentSubAnim;

    /// <summary>
    /// Filled only in the API callback and keyed by 0-based session number.
    /// </summary>
    private Dictionary<int, HeaderTrainerCommentItem> _recentTrainerComments;

    // Start is called before the first frame update
    void Start()
    {
        _trainerCommentToggle.onValueChanged.AddListener((value) =>
        {
            // Opens one row per listed comment, capped at 4.
            _trainerCommentSubAnim.PlayOpenHeaderSubmenuCustomOptions(value, Mathf.Min(_recentTrainerComments.Count, 4));
            _trainerCommentArrowAnim.PlayRotateArrow(value);
        });
        // Child 0 is the pooled template and stays hidden until the response fills it.
        _trainerCommentSubItemContainer.GetChild(0).gameObject.SetActive(false);
        Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<TrainerCommentData>(Singleton<DataManager>.Instance,
            "enduser/GetTrainerComments", results =>
            {
                _recentTrainerComments = new Dictionary<int, HeaderTrainerCommentItem>();
                if (results.Data.Comments.Length != 0)
                {
                    _trainerCommentToggle.gameObject.SetActive(true);
                    for (var i = 0; i < results.Data.Comments.Length; i++)
                    {
                        var index = i;
                        var session = Singleton<DataManager>.Instance.SessionsData.Sessions.FirstOrDefault(s => s.SessionID == results.Data.Comments[index].SessionId);
                        // Comments whose session is not in SessionsData are skipped, but the pool
                        // index and the last-item flag still use i, so later items keep their own
                        // index.
                        if (session == null)
                        {
                            continue;
                        }
                        var go = _trainerCommentSubItemContainer.PoolFirstChildGameObject(i);
                        var comment = go.GetComponent<HeaderTrainerCommentItem>();

                        var sessionNumber = session.SessionNumber;
                        comment.Init(sessionNumber, results.Data.Comments[i].TrainerCommentState == "read", i < results.Data.Comments.Length - 1,
                            () =>
                            {
                                // UI Behaviour
                                _headerMenuToggle.isOn = false;

                                _pages.SwitchPage(EnduserDashboardPage.Home);

                                if (Singleton<DataManager>.Instance.GetDashboardMode(DashboardPage.Enduser) == DashboardMode.Mode.Lite)
                                {
                                    _progressionWidget.ExpandInstant();
                                }

                                var graphMax = (float)_graphChart.DataSource.GetCategoryData("Baseline0").MaxX.Value;
                                // Scrolls to the dot after the session, but in the left half uses
                                // the session itself. For example, with MaxX 20, session 4 gives
                                // 0.25 and falls back to 0.2, while session 14 keeps 0.75.
                                var value = (sessionNumber + 1) / graphMax;
                                // Prevent the last dot from getting cut
                                if (value < 0.5f)
                                {
                                    value = (sessionNumber) / graphMax;
                                }
                                _graphScrollbar.value = value;

                                // Deactivates and reactivates the chart object before the tooltip
                                // coroutine runs on the next frame.
                                _graphChart.gameObject.SetActive(false);
                                _graphChart.gameObject.SetActive(true);

                                StartCoroutine(ShowTooltip(sessionNumber));
                            });
                        go.SetActive(true);
                        // Add throws if two comments map to the same session number.
                        _recentTrainerComments.Add(sessionNumber, comment);
                    }

                    RefreshHeader();
                }
                else
                {
                    _trainerCommentToggle.gameObject.SetActive(false);
                }
            }));
    }

    public void SetTrainerCommentAsRead(string sessionId, int sessionNumber)
    {
        StartCoroutine(Singleton<DataEditManager>.Instance.SetTrainerCommentAsRead(sessionId));
        // Only listed items are marked read locally; the server request is sent either way.
        if (_recentTrainerComments.ContainsKey(sessionNumber))
        {
            _recentTrainerComments[sessionNumber].SetState(true);
            RefreshHeader();
        }
    }

    void RefreshHeader()
    {
        var count = 0;
        foreach (var comment in _recentTrainerComments)
        {
            if (!comment.Value.IsRead)
            {
                count++;
            }
        }

        if (count > 0)
        {
            _trainerCommentLabel.text = count == 1 ? "1 New Comment" : $"{count} New Comments";
            _alert.SetState(true);
        }
        else
        {
            // With no unread comments, the label is singular or plural by the total number listed,
            // and the alert is cleared.
            _trainerCommentLabel.text = _recentTrainerComments.Count == 1 ? "Trainer Comment" : "Trainer Comments";
            _alert.SetState(false);
        }
    }

    IEnumerator ShowTooltip(int sessionNumber)
    {
        yield return null;
        _graphChart.Dots_Click("Baseline0", sessionNumber, Vector2.zero);
        _sessionTooltip.ShowTrainerComment();
    }
}
