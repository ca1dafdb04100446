using System;
using UnityEngine.EventSystems;

namespace ProgramManager
{
    /// <summary>
    /// The drop area under a phase's sessions: an exercise pill dropped on it starts a new session
    /// group with that exercise.
    /// </summary>
    public class AddSessionGroupSlot : DropSlot
    {
        private Action<GetOrgProgramsResponseNTe> _onAdd;

        public void Init(Action<GetOrgProgramsResponseNTe> onAdd)
        {
            _onAdd = onAdd;
            _slotType = PillDataType.Exercise;
        }

        public override void OnDrop(PointerEventData eventData)
        {
            if (Singleton<PillDragged>.Instance.Data != null &&
                Singleton<PillDragged>.Instance.DataType == _slotType)
            {
                _onAdd?.Invoke((GetOrgProgramsResponseNTe)Singleton<PillDragged>.Instance.Data);

                base.OnDrop(eventData);
            }
        }
    }
}
