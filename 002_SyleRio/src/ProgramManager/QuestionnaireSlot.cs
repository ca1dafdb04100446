/*
 * Shows and edits the Pre or Post questionnaire of one session group, found by its phase and
 * session group keys in PhaseManager.Data, by reading and writing that group's sEADIdPre or
 * sEADIdPost and looking it up in the manager's OrgEADs for a title. Outside preview, Init copies
 * in any questionnaire set for all sessions, hooks the remove button and subscribes Render to the
 * all-apply event and OnAssignTabIndexChange to the builder tab change; OnDestroy removes those
 * subscriptions. Assigning or clearing raises the single-session apply event so
 * QuestionnaireAllSlot can re-check the shared choice, and clearing also runs the owner's
 * callback. A preview slot has no listeners, renders once in Init and hides itself when empty
 * unless the preview type is Both.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ProgramManager
{
    public class QuestionnaireSlot : DropSlot
    {
        [SerializeField] private QuestionnaireSlotType _questionnaireSlotType;
        [SerializeField] private TextMeshProUGUI _textUI;
        [SerializeField] private TextMeshProUGUI _emptyText;
        [SerializeField] private Button _removeButton;
        [SerializeField] private Image _slotImage;
        [SerializeField] private Sprite _emptySlotSprite;
        [SerializeField] private Sprite _fullSprite;
        [SerializeField] private CanvasGroup _canvasGroup;
        /// <summary>
        /// Opacity of an empty slot outside preview while the questionnaire tab is not selected.
        /// </summary>
        [SerializeField] private float _blurAlpha = 0.3f;

        private ProgramCreationManager _programManager;

        private bool _isPreview;
        /// <summary>
        /// Updated only by OnAssignTabIndexChange; changes the empty look and the placeholder text.
        /// </summary>
        private bool _isQuestionnaireTabSelected;

        /// <summary>
        /// Keys into PhaseManager.Data.PhaseDict and that phase's SessionGroupDict, used on every
        /// read and write of the id.
        /// </summary>
        private int _phaseCounterId;
        private int _sessionGroupCounterId;

        /// <summary>
        /// Stored only outside preview; ClearSlot invokes it as its last step.
        /// </summary>
        private System.Action _onClear;

        private void OnDestroy()
        {
            //Remove from old program
            if (_programManager != null)
            {
                if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
                {
                    _programManager.OnQuestionnaireAllApplyPre -= Render;
                }
                else
                {
                    _programManager.OnQuestionnaireAllApplyPost -= Render;
                }

                _programManager.OnProgramBuilderTabChange -= OnAssignTabIndexChange;
            }
        }

        /// <summary>
        /// A questionnaire set for all sessions overwrites this group's current id, so the group
        /// matches the shared choice. Outside preview nothing is drawn here, so the first draw
        /// waits for a later Render call or one of the subscribed events.
        /// </summary>
        public void Init(ProgramCreationManager programManager, int phaseCounterId, int sessionGroupCounterId, bool isPreview, System.Action onClear)
        {
            _programManager = programManager;
            _isPreview = isPreview;
            _phaseCounterId = phaseCounterId;
            _sessionGroupCounterId = sessionGroupCounterId;

            if (!_isPreview)
            {
                if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
                {
                    if (_programManager.QuestionnaireOnAllPre != null && _programManager.QuestionnaireOnAllPre.Instance != null)
                    {
                        PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].sEADIdPre = _programManager.QuestionnaireOnAllPre.Instance;
                    }
                }
                else
                {
                    if (_programManager.QuestionnaireOnAllPost != null && _programManager.QuestionnaireOnAllPost.Instance != null)
                    {
                        PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].sEADIdPost = _programManager.QuestionnaireOnAllPost.Instance;
                    }
                }

                _onClear = onClear;
                _removeButton.onClick.AddListener(ClearSlot);
                if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
                {
                    _programManager.OnQuestionnaireAllApplyPre += Render;
                }
                else
                {
                    _programManager.OnQuestionnaireAllApplyPost += Render;
                }

                _programManager.OnProgramBuilderTabChange += OnAssignTabIndexChange;
            }

            Singleton<PointerCursor>.Instance.AssignHoverEvent(_removeButton);
            if (isPreview) Render();
        }

        public void AssignSlot(GetOrgProgramsResponseEAD ead)
        {
            if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
            {
                PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].sEADIdPre = ead.Instance;
            }
            else
            {
                PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].sEADIdPost = ead.Instance;
            }

            // Raising the single-session event lets QuestionnaireAllSlot clear its shared
            // reference when the sessions now differ.
            Render();

            if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
            {
                _programManager.OnQuestionnaireApplyPre?.Invoke();
            }
            else
            {
                _programManager.OnQuestionnaireApplyPost?.Invoke();
            }
        }

        /// <summary>
        /// Blanks the id with an empty string, raises the single-session event, then runs the
        /// callback, which SessionGroup supplies as its RenderQuestionnaires so it can hide or
        /// redraw both slots.
        /// </summary>
        public override void ClearSlot()
        {
            if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
            {
                PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].sEADIdPre = "";
            }
            else
            {
                PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].sEADIdPost = "";
            }
            base.ClearSlot();

            if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
            {
                _programManager.OnQuestionnaireApplyPre?.Invoke();
            }
            else
            {
                _programManager.OnQuestionnaireApplyPost?.Invoke();
            }

            _onClear.Invoke();
        }

        public override void Render()
        {
            if (_programManager == null) return;

            // A missing phase key means the slot points at removed data, so it leaves the
            // all-apply event and draws nothing; the session group key is not checked here.
            if (!PhaseManager.Data.PhaseDict.ContainsKey(_phaseCounterId))
            {
                if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
                {
                    _programManager.OnQuestionnaireAllApplyPre -= Render;
                }
                else
                {
                    _programManager.OnQuestionnaireAllApplyPost -= Render;
                }
                return;
            }

            var EADId = _questionnaireSlotType == QuestionnaireSlotType.Pre ? PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].sEADIdPre : PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].sEADIdPost;

            // A blank or unknown id fails this lookup and falls through to the empty look.
            if (_programManager.OrgEADs.TryGetValue(EADId, out var ead))
            {
                _textUI.text = ead.Title.GetCurrentLangText();
                _removeButton.gameObject.SetActive(!_isPreview);
                _slotImage.sprite = _fullSprite;
                _slotImage.color = ead.IsDefault ? _programManager.DefaultQuestionnaireColor : _programManager.CustomQuestionnaireColor;
                _canvasGroup.alpha = 1f;
            }
            else
            {
                if (_isPreview)
                {
                    // In preview an empty slot stays visible only when the manager previews both
                    // questionnaire types; otherwise the whole slot is deactivated.
                    if (_programManager.PreviewQuestionnaireType == PreviewQuestionnaireType.Both)
                    {
                        _textUI.text = "";
                        _removeButton.gameObject.SetActive(false);
                        _slotImage.sprite = _emptySlotSprite;
                        _slotImage.color = _programManager.EmptyQuestionnaireSlotColor;
                    }
                    else
                    {
                        gameObject.SetActive(false);
                    }
                }
                else
                {
                    _textUI.text = "";
                    _removeButton.gameObject.SetActive(false);
                    _slotImage.sprite = _emptySlotSprite;
                    _slotImage.color = _programManager.EmptyQuestionnaireSlotColor;
                    // Example: with the default _blurAlpha of 0.3, an empty slot shows at 30%
                    // opacity until the questionnaire tab is selected.
                    _canvasGroup.alpha = _isQuestionnaireTabSelected ? 1f : _blurAlpha;
                }
            }

            // The placeholder text is set on every render, whether the slot is filled or not.
            if (_isPreview)
            {
                _emptyText.text = "Empty";
            }
            else
            {
                if (_isQuestionnaireTabSelected)
                {
                    _emptyText.text = "Drop Q.";
                }
                else
                {
                    _emptyText.text = _questionnaireSlotType == QuestionnaireSlotType.Pre ? "Pre Q." : "Post Q.";
                }
            }
        }

        public override void OnDrop(PointerEventData eventData)
        {
            // Accepts only a pill whose DataType matches this slot's type, then assumes its Data
            // is a GetOrgProgramsResponseEAD.
            if (Singleton<PillDragged>.Instance.Data != null &&
                Singleton<PillDragged>.Instance.DataType == _slotType)
            {
                AssignSlot((GetOrgProgramsResponseEAD)Singleton<PillDragged>.Instance.Data);

                base.OnDrop(eventData);
            }
        }

        protected override void OnAssignTabIndexChange(int tabIndex)
        {
            // Tab index 1 counts as the questionnaire tab; any other index counts as not selected.
            _isQuestionnaireTabSelected = tabIndex == 1;

            Render();
        }
    }
}
