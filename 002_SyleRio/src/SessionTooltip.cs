/*
 * Turns the session tooltip into a clickable panel with tabs for questionnaire answers, the user's
 * comment and a trainer comment. Init wires the buttons and tabs once, from Start or from
 * ShowTrainerComment, whichever runs first. FillTooltip fills the base labels, decides which tabs
 * appear, switches to the first tab and, when closable, assigns a blocker whose callback closes
 * it. Pointer enter and exit cancel or schedule a delayed close, and CloseTooltip removes the
 * blocker and raises OnTooltipClose. The trainer comment is editable when AdminUserInfo is set and
 * read-only for other users.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ChartAndGraph;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SessionTooltip : PointTooltipSession, IPointerEnterHandler, IPointerExitHandler
{
    public bool IsClosable = true;
    public AudioSource AudioSource;
    public SwitchPageAndLoadStats SwitchPageAndLoadStats;

    public Button CloseButton;
    public Button IndividualStatsButton;
    public Button TrainerCommentButton;
    public TMP_Text TrainerCommentButtonLabel;
    public GameObject TrainerCommentButtonAlert;
    public TrainerCommentManager TrainerCommentManager;
    public PopupEditTrainerComment TrainerCommentPopup;

    [Header("Questionnaire")]
    public TMP_Text[] QuestionnaireTexts;

    [Header("Comment")]
    public TMP_Text UserComment;
    public TMP_Text TrainerComment;
    public GameObject TrainerCommentButtonSection;

    [Header("Tabs")]
    public GameObject TabSection;
    public TabSectionItem[] TabSectionItems;
    public GameObject QuestionnaireTab;
    public GameObject UserCommentTab;
    public GameObject TrainerCommentTab;

    /// <summary>
    /// Raised after each close unless CloseTooltip is called with false.
    /// </summary>
    public Action OnTooltipClose { get; set; }

    [Header("Close Tooltip")]
    float CloseTooltipDelay = 0.4f;
    WaitForSeconds _closeTooltipDelay;
    Coroutine _closeTooltipCoroutine;

    /// <summary>
    /// Set while the pointer is over the tooltip; the delayed close checks it, so coming back
    /// within the delay keeps the tooltip open.
    /// </summary>
    public bool IsHoveringTooltip { get; private set; }

    SessionData _sessionData;
    /// <summary>
    /// Text colors for an existing trainer comment and for the "No comments" placeholder.
    /// </summary>
    public Color _defaultCommentColor = new Color(1f, 1f, 1f, 0.75f);
    public Color _emptyCommentColor = new Color(1f, 1f, 1f, 0.25f);

    bool _isInitialized;

    void Start() {
        if (!_isInitialized) Init();
    }

    /// <summary>
    /// Must run before the buttons or tabs are used; the flag limits it to one run.
    /// </summary>
    void Init() {
        _isInitialized = true;
        CloseButton.onClick.AddListener(() => CloseTooltip());
        CloseButton.gameObject.SetActive(IsClosable);
        _closeTooltipDelay = new WaitForSeconds(CloseTooltipDelay);
        IndividualStatsButton.onClick.RemoveAllListeners();
        IndividualStatsButton.onClick.AddListener(() => {
            // LoadStats receives a one-based session number.
            SwitchPageAndLoadStats.LoadStats(_sessionData.SessionNumber + 1);
            AudioSource.Play();
            CloseTooltip();
        });
        TrainerCommentButton.onClick.RemoveAllListeners();
        TrainerCommentButton.onClick.AddListener(() => {
            // Closes first, then opens the editor; its callback re-renders the trainer view with
            // the saved comment and visibility.
            CloseTooltip();
            TrainerCommentPopup.ShowPopup(_sessionData.SessionID, _sessionData.TrainerComment, _sessionData.TrainerCommentState, (comment, isShownToUser) => {
                RenderTrainerCommentTrainerView(comment, isShownToUser);
            });
        });
        // The comment editing controls are only shown to an admin user.
        TrainerCommentButtonSection.SetActive(Singleton<DataManager>.Instance.AdminUserInfo != null);
        for (int i = 0; i < TabSectionItems.Length; i++)
        {
            // Copied per iteration because a for loop variable is shared by all closures; without
            // the copy every tab would see the final index.
            int index = i;
            TabSectionItems[i].TabItem.OnSelectEvent = delegate {
                for (int j = 0; j < TabSectionItems.Length; j++) TabSectionItems[j].Section.SetActive(index == j);

                // When a non-admin opens tab 3 and its state isn't yet "read", the state becomes
                // read locally, the alert is cleared and the manager is told; later openings skip
                // this.
                if (index == 3 && Singleton<DataManager>.Instance.AdminUserInfo == null
                    && _sessionData.TrainerCommentState != "read") {
                    _sessionData.TrainerCommentState = "read";
                    TrainerCommentButtonAlert.SetActive(false);
                    TrainerCommentManager.SetTrainerCommentAsRead(_sessionData.SessionID, _sessionData.SessionNumber);
                }
            };
        }
    }

    public override void FillTooltip(PopulateGraphSession.SessionPointData PointData)
    {
        base.FillTooltip(PointData);

        // Kept in a field so the buttons and tab handlers read the session shown at the time they
        // are clicked.
        _sessionData = Singleton<DataManager>.Instance.SessionsData.Sessions[PointData.Index];
        var sessionId = _sessionData.SessionID.Trim();
        var sessionQ = Singleton<DataManager>.Instance.AllEadResults.Data.Sessions.FirstOrDefault(s => s.Instance == sessionId);

        var questions = new List<EADResultQuestionItem>();
        if (sessionQ != null)
        {
            for (int i = 0; i < sessionQ.Questions.Length; i++)
            {
                var questionTitle = Singleton<DataManager>.Instance.AllEadResults.Data.Questions.FirstOrDefault(q => q.Instance == sessionQ.Questions[i].Instance);
                if (!string.IsNullOrWhiteSpace(questionTitle.TitleShort.GetCurrentLangText()) && !string.IsNullOrWhiteSpace(sessionQ.Questions[i].Answer)) {
                    questions.Add(sessionQ.Questions[i]);
                }
            }
        }

        // Same answer filtering as the plain questionnaire tooltip, but the result toggles a tab
        // instead of a section.
        var questionIndex = Math.Min(questions.Count, QuestionnaireTexts.Length);
        for (int i = questionIndex; i < QuestionnaireTexts.Length; i++) QuestionnaireTexts[i].gameObject.SetActive(false);

        if (questionIndex > 0) {
            for (int i = 0; i < questionIndex; i++) {
                var question = Singleton<DataManager>.Instance.AllEadResults.Data.Questions.FirstOrDefault(q => q.Instance == questions[i].Instance);
                var answer = questions[i].Answer;
                if (question.Type == "select" || question.Type == "list") {
                    if (int.TryParse(answer, out var listIndex)) {
                        var item = question.Items.FirstOrDefault(a => a.Sequence == listIndex + 1);
                        if (item != null) answer = item.Text.GetCurrentLangText();
                    }
                }

                QuestionnaireTexts[i].text = question.TitleShort.GetCurrentLangText() + ":  <b>" + answer + " " + question.Unit.GetCurrentLangText() + "</b>";
                QuestionnaireTexts[i].gameObject.SetActive(true);
            }

            QuestionnaireTab.SetActive(true);
        }
        else {
            QuestionnaireTab.SetActive(false);
        }

        UserComment.text = _sessionData.sComment;
        UserCommentTab.SetActive(!string.IsNullOrWhiteSpace(_sessionData.sComment));

        if (Singleton<DataManager>.Instance.AdminUserInfo != null)
        {
            TrainerCommentTab.SetActive(true);
            // Unsaved edits recorded by TrainerCommentManager for this session override the loaded
            // comment and state.
            if (TrainerCommentManager.TrainerCommentsChanged.ContainsKey(_sessionData.SessionID))
            {
                _sessionData.TrainerComment = TrainerCommentManager.TrainerCommentsChanged[_sessionData.SessionID].TrainerComment;
                _sessionData.TrainerCommentState = TrainerCommentManager.TrainerCommentsChanged[_sessionData.SessionID].TrainerCommentState;
            }
            // A state other than "hidden" counts as shown to the user. The loaded state is kept as
            // it is, since nothing was saved here.
            var loadedCommentState = _sessionData.TrainerCommentState;
            RenderTrainerCommentTrainerView(_sessionData.TrainerComment, _sessionData.TrainerCommentState != "hidden");
            _sessionData.TrainerCommentState = loadedCommentState;
        }
        else if (_sessionData.TrainerCommentState != "hidden" && !string.IsNullOrWhiteSpace(_sessionData.TrainerComment))
        {
            TrainerComment.text = _sessionData.TrainerComment;
            TrainerCommentTab.SetActive(true);

            TrainerCommentButtonAlert.SetActive(_sessionData.TrainerCommentState == "unread");
        }
        else
        {
            TrainerCommentTab.SetActive(false);
        }

        // Every fill starts on the first tab; the tab bar is hidden when none of the three
        // optional tabs is active.
        TabSectionItems[0].TabItem.Select();
        TabSection.SetActive(QuestionnaireTab.activeSelf || UserCommentTab.activeSelf || TrainerCommentTab.activeSelf);

        if (IsClosable) {
            // The blocker callback closes the tooltip; CloseTooltip removes the blocker again.
            gameObject.AssignBlocker(true, delegate {
                CloseTooltip();
            });
        }

        foreach (var section in TabSectionItems) section.ScrollRect.ScrollToTop();
    }

    /// <summary>
    /// Updates the admin view and the in-memory comment. A non-blank comment gets state "unread"
    /// when shown to the user and "hidden" otherwise; a blank one is cleared to an empty string
    /// with state "unread" and the dimmed placeholder.
    /// </summary>
    void RenderTrainerCommentTrainerView(string comment, bool isShownToUser)
    {
        if (!string.IsNullOrWhiteSpace(comment))
        {
            TrainerCommentButtonLabel.text = "Edit Comment";
            TrainerCommentButtonAlert.SetActive(true);
            TrainerComment.text = comment;
            TrainerComment.color = _defaultCommentColor;
            _sessionData.TrainerComment = comment;
            _sessionData.TrainerCommentState = isShownToUser ? "unread" : "hidden";
        }
        else
        {
            TrainerCommentButtonLabel.text = "Add Comment";
            TrainerCommentButtonAlert.SetActive(false);
            TrainerComment.text = "No comments";
            TrainerComment.color = _emptyCommentColor;
            _sessionData.TrainerComment = "";
            _sessionData.TrainerCommentState = "unread";
        }
    }

    /// <summary>
    /// Returns early when not closable or already hidden, so OnTooltipClose fires once per open.
    /// Calls of CloseTooltip() inside this class bind to this overload with true, while a call
    /// through a PointTooltipSession reference runs only the base method.
    /// </summary>
    public void CloseTooltip(bool isCallOnTooltipClose = true)
    {
        if (!IsClosable || !gameObject.activeSelf) return;

        base.CloseTooltip();
        gameObject.AssignBlocker(false, null);
        IsHoveringTooltip = false;
        if (isCallOnTooltipClose) OnTooltipClose?.Invoke();
    }

    public void ShowTrainerComment()
    {
        if (!_isInitialized) Init();
        // Selecting tab 3 runs its handler from Init, including the read marking for non-admins.
        TabSectionItems[3].TabItem.Select();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        IsHoveringTooltip = true;
        CancelOnClose();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        IsHoveringTooltip = false;
        StartOnClose();
    }

    public void CancelOnClose()
    {
        if (_closeTooltipCoroutine != null) StopCoroutine(_closeTooltipCoroutine);
    }

    public void StartOnClose()
    {
        // Restarts the countdown so only one delayed close is pending; Unity cannot start a
        // coroutine on an inactive object, so none starts once the tooltip is hidden.
        if (_closeTooltipCoroutine != null) StopCoroutine(_closeTooltipCoroutine);
        if (gameObject.activeSelf) _closeTooltipCoroutine = StartCoroutine(CloseTooltipCoroutine());
    }

    public IEnumerator CloseTooltipCoroutine()
    {
        yield return _closeTooltipDelay;
        // Skips closing if the pointer came back during the delay.
        if (!IsHoveringTooltip) CloseTooltip();
    }

    [Serializable]
    public class TabSectionItem
    {
        public TabActionItem TabItem;
        public GameObject Section;
        public ScrollRect ScrollRect;
    }
}
