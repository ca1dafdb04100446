/*
 * Shows one phase as a collapsible panel of session group rows. Init sets the title, builds a
 * SessionGroup row for each entry in the phase's SessionGroupDict, and wires the edit, remove and
 * add-session controls. The phase data is read from PhaseManager.Data.PhaseDict by
 * _phaseCounterId, so the entry must already be in that dictionary; PhaseManager.AddPhase adds it
 * before calling Init. Each position in _sessionGroups is that row's displayed index. After every
 * add or delete, RefreshSessionNumbers renumbers the rows and calls Render.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProgramManager
{
    public class PhaseSlot : MonoBehaviour
    {
        [Header("Setup")]
        [SerializeField] private TextMeshProUGUI _phaseName;
        [SerializeField] private TextMeshProUGUI _phaseDetail;
        [SerializeField] private Button _collapseButton;
        [SerializeField] private RectTransform _collapseArrow;

        [SerializeField] private Button _editButton;
        [SerializeField] private Button _removeButton;

        [SerializeField] private Transform _panelBody;
        [SerializeField] private Transform _sessionGroupsContainer;
        [SerializeField] private GameObject _SessionGroupPrefab;
        [SerializeField] private GameObject _outline;

        [Header("Setup")]
        [SerializeField] private GameObject _addSessionGroup;
        [SerializeField] private AddSessionGroupSlot _sessionGroupSlot;
        [SerializeField] private TextMeshProUGUI _addSessionGroupSessionNumber;

        private ProgramCreationManager _programManager;
        private int _phaseCounterId;
        private List<SessionGroup> _sessionGroups;
        private bool _isPreview;

        private bool _isCollapsed;
        private NTPPh _phaseData;

        public void Init(ProgramCreationManager programManager, int phaseCounterId, NTPPh phaseData, bool isPreview, System.Action<TextMeshProUGUI> onEditClick)
        {
            _programManager = programManager;
            _isPreview = isPreview;
            _phaseCounterId = phaseCounterId;
            _phaseData = phaseData;
            _phaseName.text = _phaseData.Title;
            _sessionGroups = new List<SessionGroup>();

            // _sessionGroups is still empty here, so this only closes the panel itself; all slots
            // start collapsed.
            CollapsePanel();
            _collapseButton.onClick.AddListener(ToggleCollapse);
            Singleton<PointerCursor>.Instance.AssignHoverEvent(_collapseButton);
            _sessionGroupsContainer.ClearAllChildren(0, true);

            var index = 0;
            foreach (var newGroupData in _phaseData.SessionGroupDict)
            {
                // In preview, each group is repeated NumSessions times and the index runs across
                // all groups; groups with 2 and 1 sessions give rows 0 and 1 for the first key and
                // row 2 for the second. In edit mode there is one row per group.
                for (var i = 0; i < (isPreview ? newGroupData.Value.NumSessions : 1); i++) {
                    AddSessionGroup(newGroupData.Key, index++);
                }
            }
            _editButton.onClick.AddListener(() =>
            {
                onEditClick(_phaseName);
            });
            _removeButton.onClick.AddListener(() =>
            {
                RemovePhase();
            });

            _editButton.gameObject.SetActive(!_isPreview);
            _removeButton.gameObject.SetActive(!_isPreview);
            _addSessionGroup.SetActive(!isPreview);

            _sessionGroupSlot.Init(AddSessionGroup);
            Render();
        }

        private void AddSessionGroup(int sessionGroupCounterId, int sessionIndex)
        {
            // An index of -1 means append after the existing rows.
            if (sessionIndex == -1) sessionIndex = _sessionGroups.Count;
            var sessionGroupGO = Instantiate(_SessionGroupPrefab, _sessionGroupsContainer);
            var sessionGroup = sessionGroupGO.GetComponent<SessionGroup>();
            sessionGroup.Init(_programManager, _phaseCounterId, sessionGroupCounterId, sessionIndex, OnSessionDelete, _isPreview);

            _sessionGroups.Add(sessionGroup);
            RefreshSessionNumbers();
        }

        /// <summary>
        /// Creates a group with only its first option set and stores it in this phase's dictionary
        /// under a new program-wide key. Its row is then built at the end of the list.
        /// </summary>
        private void AddSessionGroup(GetOrgProgramsResponseNTe nte)
        {
            var newNTPPhSG = new NTPPhSG();
            newNTPPhSG.Options = new GetOrgProgramsResponseNTe[3];
            newNTPPhSG.Options[0] = nte;
            PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict.Add(++PhaseManager.SessionGroupCounter, newNTPPhSG);
            AddSessionGroup(PhaseManager.SessionGroupCounter, _sessionGroups.Count);
        }

        /// <summary>
        /// index is a position in _sessionGroups. Removing it shifts later rows down, so after
        /// deleting 1 from [0, 1, 2] the old row 2 is renumbered to 1.
        /// </summary>
        private void OnSessionDelete(int index)
        {
            _sessionGroups.RemoveAt(index);
            RefreshSessionNumbers();
        }

        private void RefreshSessionNumbers()
        {
            for (var i = 0; i < _sessionGroups.Count; i++)
            {
                _sessionGroups[i].SetIndex(i);
            }
            Render();
        }

        public void RemovePhase()
        {
            // Removes the phase data as well as the panel, so the phase is no longer in
            // PhaseManager.Data.
            PhaseManager.Data.PhaseDict.Remove(_phaseCounterId);
            Destroy(gameObject);
        }

        /// <summary>
        /// In preview the session count is the sum of NumSessions; in edit mode it is the number of
        /// groups. Groups with 3 and 2 sessions show "[5 Sessions]" in preview and "[2 Sessions]"
        /// in edit. The add row is labelled with the next number, and the container is hidden when
        /// there are no rows.
        /// </summary>
        private void Render()
        {
            var numSessions = 0;
            if (_isPreview)
            {
                foreach (var sessionGroup in PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict)
                {
                    numSessions += sessionGroup.Value.NumSessions;
                }
            }
            else
            {
                numSessions = PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict.Count;
            }
            _phaseDetail.text = numSessions == 1 ?  "[1 Session]" : $"[{numSessions} Sessions]";
            _addSessionGroupSessionNumber.text = $"Session {_sessionGroups.Count + 1}:";
            _sessionGroupsContainer.gameObject.SetActive(_sessionGroups.Count > 0);
        }

        private void ToggleCollapse()
        {
            if (_isCollapsed) ExpandPanel();
            else CollapsePanel();
        }

        public void CollapsePanel()
        {
            // The arrow points at 90 degrees when collapsed and -90 when expanded.
            _collapseArrow.eulerAngles = new Vector3(0, 0, 90);
            _panelBody.gameObject.SetActive(false);
            _outline.SetActive(false);
            _isCollapsed = true;

            // Child panels are collapsed too; ExpandPanel does not reopen them.
            for (var i = 0; i < _sessionGroups.Count; i++)
            {
                _sessionGroups[i].CollapsePanel();
            }
        }

        public void ExpandPanel()
        {
            _collapseArrow.eulerAngles = new Vector3(0, 0, -90);
            _panelBody.gameObject.SetActive(true);
            _outline.SetActive(true);
            _isCollapsed = false;
        }
    }
}
