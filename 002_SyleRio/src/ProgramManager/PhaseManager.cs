/*
 * Builds and tracks the phase list of a program editor. Init replaces the shared static Data and
 * clears old slots, then turns each program phase found in the organisation lookup into an NTPPh
 * with FormatNTPPh. Each one becomes a PhaseSlot through AddPhase, which stores it in
 * Data.PhaseDict under an increasing key. Edit clicks on a slot go back through
 * ShowCreateEditPhasePopup to replace that same dictionary entry. PhaseSlot reads and writes the
 * static Data and SessionGroupCounter, so Init must run before any slot uses them.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProgramManager
{
    public class PhaseManager : MonoBehaviour
    {
        [Header("Setup")]
        [SerializeField] private Transform _phaseSlotContainer;
        [SerializeField] private GameObject _phaseSlotPrefab;
        [SerializeField] private Button _addPhaseButton;
        [SerializeField] private PopupCreateEditPhase _createEditPhasePopup;

        /// <summary>
        /// Pre-incremented in AddPhase, so a counter starting at 0 gives the keys 1, 2, 3 in the
        /// order phases are added; the same value is the id given to each PhaseSlot.
        /// </summary>
        private int _phaseCounter;
        private ProgramCreationManager _programManager;
        private List<PhaseSlot> _phaseSlots;
        private bool _isPreview;
        public static Data Data { get; set; }
        /// <summary>
        /// One counter shared by all phases, so session group keys are unique across the whole
        /// program, not just within one phase; FormatNTPPh and PhaseSlot both pre-increment it.
        /// </summary>
        public static int SessionGroupCounter { get; set; }

        public void Init(ProgramCreationManager programManager, GetOrgProgramsResponseNTP program, bool isPreview)
        {
            // Data must exist before AddPhase and PhaseSlot.Init run, because both index
            // Data.PhaseDict.
            Data = new Data();
            // Keys only ever grow, so the sorted dictionary keeps phases in the order they were
            // added.
            Data.PhaseDict = new SortedDictionary<int, NTPPh>();
            _phaseSlots = new List<PhaseSlot>();
            _phaseSlotContainer.ClearAllChildren(0, true);
            _programManager = programManager;
            _isPreview = isPreview;

            // Setting these delegates to null drops any handlers attached to the program manager
            // before this Init.
            _programManager.OnProgramBuilderTabChange = null;

            _programManager.ProgramSessionQuestionnaireTabs.SetSelectedIndex(0);
            _programManager.QuestionnaireOnAllPre = null;
            _programManager.OnQuestionnaireAllApplyPre = null;
            _programManager.QuestionnaireOnAllPost = null;
            _programManager.OnQuestionnaireAllApplyPost = null;

            // Create submissions go straight to AddPhase; edit submissions are wired separately on
            // each call to ShowCreateEditPhasePopup.
            _createEditPhasePopup.OnSubmitCreate = (newPhase) => { AddPhase(newPhase); };

            if (program != null)
            {
                for (var i = 0; i < program.NTPPh.Length; i++)
                {
                    // Phase ids missing from OrgNTPPh are skipped and the rest keep their order;
                    // ids [a, x, b] with x unknown give two slots, a then b.
                    if (!_programManager.OrgNTPPh.ContainsKey(program.NTPPh[i])) continue;
                    AddPhase(FormatNTPPh(_programManager.OrgNTPPh[program.NTPPh[i]]));
                }
            }

            // Preview mode hides the add button and skips rendering the all-sessions questionnaire
            // slots.
            if (!_isPreview)
            {
                _programManager.QuestionnaireAllSlotPre.Render();
                _programManager.QuestionnaireAllSlotPost.Render();
                _addPhaseButton.gameObject.SetActive(true);
                _addPhaseButton.onClick.AddListener(() => { ShowCreateEditPhasePopup(); });
                Singleton<PointerCursor>.Instance.AssignHoverEvent(_addPhaseButton);
            }
            else if (_addPhaseButton != null)
            {
                _addPhaseButton.gameObject.SetActive(false);
            }

            // PhaseSlot.Init collapses every slot, so only the first phase ends up open.
            if (_phaseSlots.Count > 0)
            {
                _phaseSlots[0].ExpandPanel();
            }
        }

        /// <summary>
        /// GetComponentsInChildren with no arguments skips SessionGroups on inactive GameObjects,
        /// so only active groups under this object are re-rendered.
        /// </summary>
        public void RefreshSessionRender()
        {
            var sessionGroups = transform.GetComponentsInChildren<SessionGroup>();
            foreach (var group in sessionGroups)
            {
                group.Render();
            }
        }

        /// <summary>
        /// Copies a server phase into an editable NTPPh. Each session group's three option ids are
        /// looked up in OrgNTe, and unknown ids become null. EAD ids not in OrgEADs are replaced
        /// with an empty string. Each group gets a fresh key from SessionGroupCounter; with the
        /// counter at 4, a phase with two groups gets keys 5 and 6 and leaves the counter at 6.
        /// </summary>
        private NTPPh FormatNTPPh(GetOrgProgramsResponseNTPPh phase)
        {
            var newPhase = new NTPPh();
            newPhase.Instance = phase.Instance;
            newPhase.Title = phase.sTitle;
            newPhase.Description = phase.sLDesc;
            newPhase.SessionGroupDict = new SortedDictionary<int, NTPPhSG>();
            for (var j = 0; j < phase.SessionGroups.Length; j++)
            {
                var newSessionGroup = new NTPPhSG();
                newSessionGroup.Options = new GetOrgProgramsResponseNTe[3];
                newSessionGroup.Options[0] = _programManager.OrgNTe.ContainsKey(phase.SessionGroups[j].Option1) ? _programManager.OrgNTe[phase.SessionGroups[j].Option1] : null;
                newSessionGroup.Options[1] = _programManager.OrgNTe.ContainsKey(phase.SessionGroups[j].Option2) ? _programManager.OrgNTe[phase.SessionGroups[j].Option2] : null;
                newSessionGroup.Options[2] = _programManager.OrgNTe.ContainsKey(phase.SessionGroups[j].Option3) ? _programManager.OrgNTe[phase.SessionGroups[j].Option3] : null;
                newSessionGroup.NumSessions = phase.SessionGroups[j].NumSessions;
                newSessionGroup.sEADIdPre = _programManager.OrgEADs.ContainsKey(phase.SessionGroups[j].sEADIdPre) ? phase.SessionGroups[j].sEADIdPre : "";
                newSessionGroup.sEADIdPost = _programManager.OrgEADs.ContainsKey(phase.SessionGroups[j].sEADIdPost) ? phase.SessionGroups[j].sEADIdPost : "";

                newPhase.SessionGroupDict.Add(++SessionGroupCounter, newSessionGroup);
            }

            return newPhase;
        }

        private void AddPhase(NTPPh phase)
        {
            Data.PhaseDict.Add(++_phaseCounter, phase);

            var phaseSlotGO = Instantiate(_phaseSlotPrefab, _phaseSlotContainer);
            var phaseSlot = phaseSlotGO.GetComponent<PhaseSlot>();
            // The closure needs its own copy of the key; capturing _phaseCounter would read its
            // later value once more phases were added.
            var phaseId = _phaseCounter;
            phaseSlot.Init(_programManager, _phaseCounter, phase, _isPreview, (phaseText) =>
            {
                // The phase is looked up when the click happens, so the popup gets the latest
                // entry after earlier edits replaced it.
                ShowCreateEditPhasePopup(Data.PhaseDict[phaseId], phaseText, phaseId);
            });
            _phaseSlots.Add(phaseSlot);
        }

        /// <summary>
        /// With no phase this opens the popup in create mode, which submits through OnSubmitCreate.
        /// Each call replaces OnSubmitEdit so the edit updates this slot's title text, and the
        /// slot's key in Data.PhaseDict is passed on so the edit replaces that entry.
        /// </summary>
        private void ShowCreateEditPhasePopup(NTPPh phase = null, TextMeshProUGUI phaseText = null, int phaseCounterKey = -1)
        {
            _createEditPhasePopup.OnSubmitEdit = (phaseCounterId, newPhase) =>
            {
                Data.PhaseDict[phaseCounterId] = newPhase;
                if (phaseText != null)
                {
                    phaseText.text = newPhase.Title;
                }
            };
            _createEditPhasePopup.ShowPopup(phase, phaseCounterKey);
        }
    }
}
