/*
 * Lets the user drop one questionnaire onto a slot that applies it, as Pre or Post depending on
 * _questionnaireSlotType, to every session group of every phase in PhaseManager.Data. A drop runs
 * OnDrop and then AssignSlot, which asks for confirmation in the manager's popup when some
 * sessions already hold a different questionnaire. ApplyEADToAll then writes the id into each
 * session group and raises OnQuestionnaireAllApplyPre or Post so that event's listeners redraw.
 * The chosen questionnaire is kept on ProgramCreationManager as QuestionnaireOnAllPre or
 * QuestionnaireOnAllPost. When one session changes, the manager's single-session apply event runs
 * OnQuestionnaireApply here, which drops that shared reference once the sessions no longer all
 * match.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ProgramManager
{
    public class QuestionnaireAllSlot : DropSlot
    {
        [SerializeField] private QuestionnaireSlotType _questionnaireSlotType;
        [SerializeField] private TextMeshProUGUI _textUI;
        [SerializeField] private Button _removeButton;
        [SerializeField] private Image _slotImage;
        [SerializeField] private Sprite _emptySlotSprite;
        [SerializeField] private Sprite _fullSprite;

        /// <summary>
        /// Set only by Init; Render returns early while it is null, so nothing is drawn before
        /// Init.
        /// </summary>
        private ProgramCreationManager _programManager;

        /// <summary>
        /// Subscribes to the single-session apply event of the matching type and then draws from
        /// the manager's current state; a second call would add the listeners again.
        /// </summary>
        public void Init(ProgramCreationManager programManager)
        {
            _programManager = programManager;

            _removeButton.onClick.AddListener(ClearSlot);
            if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
            {
                _programManager.OnQuestionnaireApplyPre += OnQuestionnaireApply;
            }
            else
            {
                _programManager.OnQuestionnaireApplyPost += OnQuestionnaireApply;
            }

            Singleton<PointerCursor>.Instance.AssignHoverEvent(_removeButton);
            Render();
        }

        /// <summary>
        /// QuestionnaireSlot raises this event after one session's questionnaire is set or cleared.
        /// If the shared questionnaire is set and any group now holds a different or blank id, only
        /// the shared reference is cleared and the session ids stay. Example: all groups hold A,
        /// one becomes B, a conflict is found and this slot turns empty.
        /// </summary>
        private void OnQuestionnaireApply()
        {
            if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
            {
                if (_programManager.QuestionnaireOnAllPre != null &&
                    (IsThereEADConflict(_programManager.QuestionnaireOnAllPre.Instance, out _, out bool hasEmptyValues) | hasEmptyValues))
                {
                    _programManager.QuestionnaireOnAllPre = null;
                    Render();
                }
            }
            else
            {
                if (_programManager.QuestionnaireOnAllPost != null &&
                    (IsThereEADConflict(_programManager.QuestionnaireOnAllPost.Instance, out _, out bool hasEmptyValues) | hasEmptyValues))
                {
                    _programManager.QuestionnaireOnAllPost = null;
                    Render();
                }
            }
        }

        /// <summary>
        /// Blank session ids are not conflicts here, since the empty-value flag is discarded. With
        /// conflicts the change waits for the popup, and the old OnContinue listeners are removed
        /// first so one left from an earlier popup does not also run.
        /// </summary>
        public void AssignSlot(GetOrgProgramsResponseEAD ead)
        {
            if (IsThereEADConflict(ead.Instance, out List<string> conflicts, out _))
            {
                // One line per phase with conflicts, in the form built by IsThereEADConflict, such
                // as "1. Title [2, 3]".
                string popupMessage = $"You already have a questionnaire applied to the following session(s):\n\n";

                for (int i = 0; i < conflicts.Count; i++)
                {
                    popupMessage += $"{conflicts[i]}\n";
                }
                popupMessage += $"\nAre you sure you want to replace these questionnaires?";

                _programManager.PopupConfirm.ShowPopup(popupMessage, WarningColor.Yellow, "YES", "No", false, false, null, true);
                _programManager.PopupConfirm.OnContinue.RemoveAllListeners();
                _programManager.PopupConfirm.OnContinue.AddListener(() => ApplyEADToAll(ead));
            }
            else
            {
                ApplyEADToAll(ead);
            }
        }

        /// <summary>
        /// Clears the shared reference and blanks every session group's id before raising the
        /// all-apply event, so listeners redraw from the emptied data.
        /// </summary>
        public override void ClearSlot()
        {
            if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
            {
                _programManager.QuestionnaireOnAllPre = null;
            }
            else
            {
                _programManager.QuestionnaireOnAllPost = null;
            }

            ClearEADFromAll();
            base.ClearSlot();

            if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
            {
                _programManager.OnQuestionnaireAllApplyPre?.Invoke();
            }
            else
            {
                _programManager.OnQuestionnaireAllApplyPost?.Invoke();
            }
        }

        public override void Render()
        {
            if (_programManager == null) return;

            var ead = _questionnaireSlotType == QuestionnaireSlotType.Pre ? _programManager.QuestionnaireOnAllPre : _programManager.QuestionnaireOnAllPost;

            // A null reference or a blank Instance both show the empty look with the remove button
            // hidden.
            if (ead != null && !string.IsNullOrWhiteSpace(ead.Instance))
            {
                _textUI.text = ead.Title.GetCurrentLangText();
                _removeButton.gameObject.SetActive(true);
                _slotImage.sprite = _fullSprite;
                _slotImage.color = ead.IsDefault ? _programManager.DefaultQuestionnaireColor : _programManager.CustomQuestionnaireColor;

            }
            else
            {
                _textUI.text = "";
                _removeButton.gameObject.SetActive(false);
                _slotImage.sprite = _emptySlotSprite;
                _slotImage.color = _programManager.EmptyQuestionnaireSlotColor;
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

        /// <summary>
        /// Numbers phases and their session groups from 1 in dictionary order. A blank id only sets
        /// hasEmptyValues; a non-blank id other than eadId records the group's number. Example:
        /// phase 2 titled X with groups 1 and 3 differing adds "2. X [1, 3]". Returns true when any
        /// line was added.
        /// </summary>
        private bool IsThereEADConflict(string eadId, out List<string> conflicts, out bool hasEmptyValues)
        {
            conflicts = new List<string>();
            hasEmptyValues = false;

            int phaseCount = 0;
            int sessionGroupCount;
            List<int> sessionIndexes = new List<int>();

            foreach (var phase in PhaseManager.Data.PhaseDict)
            {
                // Counted for every phase, not only conflicting ones, so each line shows the
                // phase's position.
                phaseCount++;
                sessionGroupCount = 0;
                sessionIndexes.Clear();

                foreach (var sessionGroup in phase.Value.SessionGroupDict)
                {
                    sessionGroupCount++;
                    var EADId = _questionnaireSlotType == QuestionnaireSlotType.Pre ? sessionGroup.Value.sEADIdPre : sessionGroup.Value.sEADIdPost;

                    if (string.IsNullOrWhiteSpace(EADId))
                    {
                        hasEmptyValues = true;
                    }
                    else
                    {
                        if (EADId != eadId)
                        {
                            sessionIndexes.Add(sessionGroupCount);
                        }
                    }
                }

                if (sessionIndexes.Count > 0)
                {
                    conflicts.Add($"{phaseCount}. {phase.Value.Title} [{string.Join(", ", sessionIndexes)}]");
                }
            }

            return conflicts.Count > 0;
        }

        /// <summary>
        /// Raises the all-apply event rather than the single-session one, so OnQuestionnaireApply
        /// here is not run by its own write.
        /// </summary>
        private void ApplyEADToAll(GetOrgProgramsResponseEAD ead)
        {
            //Apply to all
            if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
            {
                _programManager.QuestionnaireOnAllPre = ead;
            }
            else
            {
                _programManager.QuestionnaireOnAllPost = ead;
            }

            foreach (var phase in PhaseManager.Data.PhaseDict)
            {
                foreach (var sessionGroup in phase.Value.SessionGroupDict)
                {
                    if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
                    {
                        sessionGroup.Value.sEADIdPre = ead.Instance;
                    }
                    else
                    {
                        sessionGroup.Value.sEADIdPost = ead.Instance;
                    }
                }
            }

            Render();

            if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
            {
                _programManager.OnQuestionnaireAllApplyPre?.Invoke();
            }
            else
            {
                _programManager.OnQuestionnaireAllApplyPost?.Invoke();
            }
        }

        /// <summary>
        /// Writes an empty string, which the blank checks in this class treat as no questionnaire.
        /// </summary>
        private void ClearEADFromAll()
        {
            foreach (var phase in PhaseManager.Data.PhaseDict)
            {
                foreach (var sessionGroup in phase.Value.SessionGroupDict)
                {
                    if (_questionnaireSlotType == QuestionnaireSlotType.Pre)
                    {
                        sessionGroup.Value.sEADIdPre = "";
                    }
                    else
                    {
                        sessionGroup.Value.sEADIdPost = "";
                    }
                }
            }
        }
    }
}
