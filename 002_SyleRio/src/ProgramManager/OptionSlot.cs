/*
 * Binds one slot to a single entry of PhaseManager.Data: Init stores the phase key, group key and
 * option index, and every later read or write goes through that address, so the slot holds no
 * exercise of its own. Dropping a matching pill or calling AssignSlot writes the entry and
 * redraws, while ClearSlot writes null before the base class runs. Render draws only once Init has
 * set the manager and while the phase and group still exist.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ProgramManager
{
    /// <summary>
    /// One exercise option of a session group, addressed by its phase and session group counter
    /// ids and its place in the group's Options in PhaseManager.Data. An exercise pill dropped on
    /// it fills it; the remove button empties it. Preview slots only show their exercise.
    /// </summary>
    public class OptionSlot : DropSlot
    {
        [SerializeField] private TextMeshProUGUI _textUI;
        [SerializeField] private TextMeshProUGUI _targetSecondsText;
        [SerializeField] private Button _removeButton;
        [SerializeField] private Image _slotImage;
        [SerializeField] private Sprite _emptySlotSprite;
        [SerializeField] private Sprite _fullSprite;

        private ProgramCreationManager _programManager;
        private int _phaseCounterId;
        private int _sessionGroupCounterId;
        private int _slotIndex;
        private bool _isPreview;

        public void Init(ProgramCreationManager programManager, int phaseCounterId, int sessionGroupCounterId, int slotIndex, bool isPreview)
        {
            _programManager = programManager;
            _phaseCounterId = phaseCounterId;
            _sessionGroupCounterId = sessionGroupCounterId;
            _slotIndex = slotIndex;
            _isPreview = isPreview;
            // Options hold exercises only.
            _slotType = PillDataType.Exercise;

            if (!_isPreview)
            {
                _removeButton.onClick.AddListener(ClearSlot);
            }
            // The hover cursor is wired for preview slots too, although Render keeps their remove
            // button hidden.
            Singleton<PointerCursor>.Instance.AssignHoverEvent(_removeButton);

            Render();
        }

        public void AssignSlot(GetOrgProgramsResponseNTe nte)
        {
            // Unlike Render, this indexes without checking, so an unknown phase or group id
            // throws, and _slotIndex must lie within Options.
            PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].Options[_slotIndex] = nte;
            Render();
        }

        public override void ClearSlot()
        {
            // Writes null into the shared model, so anything reading Options sees this option as
            // empty.
            PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].Options[_slotIndex] = null;
            base.ClearSlot();
        }

        /// <summary>
        /// For example, 12 targets and a 30 second trial read "[12T 30S]", as on the pills. An empty
        /// preview slot is hidden.
        /// </summary>
        public override void Render()
        {
            // Before Init, or after its phase or group has left the dictionaries, the slot keeps
            // whatever it last showed.
            if (_programManager == null || !PhaseManager.Data.PhaseDict.ContainsKey(_phaseCounterId) || !PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict.ContainsKey(_sessionGroupCounterId))
            {
                return;
            }

            GetOrgProgramsResponseNTe nte = PhaseManager.Data.PhaseDict[_phaseCounterId].SessionGroupDict[_sessionGroupCounterId].Options[_slotIndex];
            if (nte != null)
            {
                _textUI.text = nte.sTitle;
                _targetSecondsText.text = $"[{nte.iTargets}T {nte.fTrialDuration}S]";
                _removeButton.gameObject.SetActive(!_isPreview);
                _slotImage.sprite = _fullSprite;
                // A filled slot takes the manager's default or custom colour from the exercise's
                // IsDefault flag.
                _slotImage.color = nte.IsDefault ? _programManager.DefaultSessionColor : _programManager.CustomSessionColor;
                gameObject.SetActive(true);
            }
            else
            {
                _textUI.text = "";
                _targetSecondsText.text = "";
                _removeButton.gameObject.SetActive(false);
                _slotImage.sprite = _emptySlotSprite;
                _slotImage.color = _programManager.EmptySessionSlotColor;
                // An empty editable slot stays visible, so it can still take a drop.
                gameObject.SetActive(!_isPreview);
            }
        }

        public override void OnDrop(PointerEventData eventData)
        {
            // Preview slots refuse every drop, and base.OnDrop is not reached either.
            if (_isPreview)
            {
                return;
            }

            // A questionnaire pill or an empty drag is ignored; the cast expects an Exercise
            // pill's Data to be a GetOrgProgramsResponseNTe, or it throws.
            if (Singleton<PillDragged>.Instance.Data != null &&
                Singleton<PillDragged>.Instance.DataType == _slotType)
            {
                AssignSlot((GetOrgProgramsResponseNTe)Singleton<PillDragged>.Instance.Data);

                base.OnDrop(eventData);
            }
        }
    }
}
