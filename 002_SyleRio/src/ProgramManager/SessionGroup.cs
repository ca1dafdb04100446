/*
 * Builds the panel for one session group of a phase: its option slots, Pre and Post questionnaire
 * slots, a collapsible body and a remove button, all tied to the phase and session group keys in
 * PhaseManager.Data. Init passes those keys to each child slot, gives the questionnaire slots
 * RenderQuestionnaires as their clear callback, and starts the panel collapsed. Render fills the
 * option slots from the stored options and, when the panel is collapsed with exactly one option
 * set, turns the header into that option's summary. Tab changes from the manager decide whether
 * the questionnaire slots or an empty placeholder is shown.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ProgramManager
{
    public class SessionGroup : MonoBehaviour
    {
        [Header("Setup")]
        [SerializeField] private TextMeshProUGUI _sessionIndexText;
        [SerializeField] private TextMeshProUGUI _sessionNameText;
        [SerializeField] private Button _collapseButton;
        [SerializeField] private RectTransform _collapseArrow;
        [SerializeField] private RectTransform _collapseBody;
        [SerializeField] private HoverTransitionButton _collapseArrowHoverColor;

        [SerializeField] private Image _overlayImage;
        [SerializeField] private Button _removeButton;

        [Header("Options")]
        [SerializeField] private OptionSlot[] _optionSlots;

        [Header("Questionnaire")]
        [SerializeField] private GameObject _questionnaireSlotEmpty;
        [SerializeField] private QuestionnaireSlot _questionnaireSlotPre;
        [SerializeField] private QuestionnaireSlot _questionnaireSlotPost;

        [Header("Colors")]
        [SerializeField] private Color _headerColorDark = new Color(0, 0, 0, 0.6f);
        [SerializeField] private Color _headerColorLight = new Color(1, 1, 1, 0.6f);

        private ProgramCreationManager _programManager;

        private int _phaseCounterId;
        private int _sessionGroupCounterId;
        /// <summary>
        /// Zero-based; the header shows it plus one and SetIndex updates it.
        /// </summary>
        private int _sessionIndex;
        private bool _isPreview;
        private bool _isCollapsed;
        private bool _isQuestionnaireTabSelected;

        private void OnDestroy()
        {
            //Remove from old program
            if (_programManager != null)
            {
                _programManager.OnProgramBuilderTabChange -= OnAssignTabIndexChange;
            }
        }

        /// <summary>
        /// The questionnaire slots subscribe to the tab change before this panel does, so on a tab
        /// change their own handlers run before RenderQuestionnaires renders them again.
        /// </summary>
        public void Init(ProgramCreationManager programManager, int phaseCounterId, int sessionGroupCounterId, int index, System.Action<int> callback, bool isPreview)
        {
            _phaseCounterId = phaseCounterId;
            _sessionGroupCounterId = sessionGroupCounterId;
            _sessionIndex = index;
            _isPreview = isPreview;

            _programManager = programManager;
            for (int i = 0; i < _optionSlots.Length; i++)
            {
                _optionSlots[i].Init(programManager, _phaseCounterId, _sessionGroupCounterId, i, isPreview);
            }

            _questionnaireSlotPre.Init(programManager, _phaseCounterId, _sessionGroupCounterId, isPreview, RenderQuestionnaires);
            _questionnaireSlotPost.Init(programManager, _phaseCounterId, _sessionGroupCounterId, isPreview, RenderQuestionnaires);
            // Needed because questionnaire slots outside preview do not draw in their own Init.
            RenderQuestionnaires();

            _programManager.OnProgramBuilderTabChange += OnAssignTabIndexChange;

            //Collapse
            CollapsePanel();
            // The CollapsePanel call above makes every panel start collapsed; this button then
            // toggles between the two states.
            _collapseButton.onClick.AddListener(ToggleCollapse);
            Singleton<PointerCursor>.Instance.AssignHoverEvent(_collapseButton);

            //Remove
            _removeButton.onClick.AddListener(() => RemoveSession(callback));
            _removeButton.gameObject.SetActive(!_isPreview);
            Singleton<PointerCursor>.Instance.AssignHoverEvent(_removeButton);

            //Render
            Render();
        }

        /// <summary>
        /// Removes the data entry first, then passes the index this panel held to the callback;
        /// Unity's Destroy takes effect later in the frame, so the callback still runs.
        /// </summary>
        public void RemoveSession(System.Action<int> callback)
        {
            PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict.Remove(_sessionGroupCounterId);
            Destroy(gameObject);
            callback?.Invoke(_sessionIndex);
        }

        public void SetIndex(int index)
        {
            _sessionIndex = index;
            Render();
        }

        /// <summary>
        /// Example: with one option titled Reach, 5 targets and a 2.5 trial duration, a collapsed
        /// panel reads "Reach [5T 2.5S]" over that option's colour; when expanded, or with zero or
        /// several options set, it shows "Choice session" over a transparent overlay.
        /// </summary>
        public void Render()
        {
            _sessionIndexText.text = "Session " + (_sessionIndex + 1) + ":";

            int totalOptionsWithSlots = 0;
            string overlayText = "Choice session";
            Color overlayColor = new Color(0, 0, 0, 0);

            //Assign pills
            for (int i = 0; i < _optionSlots.Length; i++)
            {
                AssignOption(i, ref overlayText, ref overlayColor, ref totalOptionsWithSlots);
            }

            //Assign visuals
            if (_isCollapsed && totalOptionsWithSlots == 1)
            {
                _collapseArrowHoverColor.SetIconDefaultColor(_headerColorDark);
                _sessionNameText.color = _headerColorDark;
                _sessionNameText.text = overlayText;
                _overlayImage.color = overlayColor;
            }
            else
            {
                _collapseArrowHoverColor.SetIconDefaultColor(_headerColorLight);
                _sessionNameText.color = _headerColorLight;
                _sessionNameText.text = "Choice session";
                _overlayImage.color = new Color(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Fills or clears one option slot. Each filled option adds one to the count and overwrites
        /// the overlay text and colour, so the last filled option wins, though Render uses it only
        /// when the count is exactly one.
        /// </summary>
        private void AssignOption(int slotIndex, ref string overlayText, ref Color overlayColor, ref int nbOfOptions)
        {
            var data = PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].Options[slotIndex];
            if (data != null)
            {
                _optionSlots[slotIndex].AssignSlot(data);
                nbOfOptions++;

                overlayText = $"{data.sTitle} [{data.iTargets}T {data.fTrialDuration}S]";
                overlayColor = data.IsDefault ? _programManager.DefaultSessionColor : _programManager.CustomSessionColor;
            }
            else
            {
                _optionSlots[slotIndex].ClearSlot();
            }
        }

        private void ToggleCollapse()
        {
            if (_isCollapsed)
            {
                ExpandPanel();
            }
            else
            {
                CollapsePanel();
            }
        }

        public void CollapsePanel()
        {
            _collapseArrow.eulerAngles = new Vector3(0, 0, 90);
            _collapseBody.gameObject.SetActive(false);
            _isCollapsed = true;
            Render();
        }

        private void ExpandPanel()
        {
            _collapseArrow.eulerAngles = new Vector3(0, 0, -90);
            _collapseBody.gameObject.SetActive(true);
            _isCollapsed = false;
            Render();
        }

        /// <summary>
        /// Tab index 1 counts as the questionnaire tab, as in QuestionnaireSlot.
        /// </summary>
        private void OnAssignTabIndexChange(int tabIndex)
        {
            _isQuestionnaireTabSelected = tabIndex == 1;

            RenderQuestionnaires();
        }

        private void RenderQuestionnaires()
        {
            // In preview the questionnaire slots draw and hide themselves, so nothing is toggled
            // here.
            if (_isPreview) return;

            var sessionGroup = PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId];
            // An id counts as present only if OrgEADs knows it, so a blank or unknown id is
            // treated as empty.
            bool hasPre = _programManager.OrgEADs.TryGetValue(sessionGroup.sEADIdPre, out _);
            bool hasPost = _programManager.OrgEADs.TryGetValue(sessionGroup.sEADIdPost, out _);

            //Show questionnaire slot if it is the current tab OR if at least one slot has something
            if (_isQuestionnaireTabSelected || (hasPre || hasPost))
            {
                _questionnaireSlotEmpty.SetActive(false);
                _questionnaireSlotPre.Render();
                _questionnaireSlotPost.Render();
                _questionnaireSlotPre.gameObject.SetActive(true);
                _questionnaireSlotPost.gameObject.SetActive(true);

            }
            else
            {
                _questionnaireSlotEmpty.SetActive(true);
                _questionnaireSlotPre.gameObject.SetActive(false);
                _questionnaireSlotPost.gameObject.SetActive(false);
            }
        }
    }
}
