/*
 * Draggable chip that shows either a session or a questionnaire. Both Init overloads fill the same
 * Id, Type, DataType, Data and Color properties from their source. Drag events are passed to the
 * shared PillDragged singleton: it is set up when a drag begins, moved while dragging and cleared
 * when the drag ends. Data keeps the source as object, so anything reading the drag gets it
 * together with DataType.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ProgramManager
{
    public class Pill : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [Header("Setup")]
        [SerializeField] private TextMeshProUGUI _text;
        [SerializeField] private TextMeshProUGUI _targetSecondsText;
        [SerializeField] private Button _settingsButton;
        [SerializeField] private Button _hoverButton;
        [SerializeField] private Image _backgroundColor;

        public string Id { get; private set; }
        public PillType Type { get; private set; }
        public PillDataType DataType { get; private set; }
        public object Data { get; private set; }

        public Color Color { get; private set; }

        public void Init(PillType type, PillDataType dataType, int idx, GetOrgProgramsResponseNTe session, Color color, Action<string, int> buttonAction = null)
        {
            Id = session.Instance;
            Type = type;
            DataType = dataType;
            Data = session;
            Color = color;
            _text.text = session.sTitle;
            _backgroundColor.color = color;

            // Shows targets and trial duration; iTargets 5 with fTrialDuration 30 gives "[5T
            // 30S]".
            var targetSeconds = $"[{session.iTargets}T {session.fTrialDuration}S]";
            _targetSecondsText.text = targetSeconds;

            // The settings button is shown only when an action is supplied, and the ?. call below
            // does nothing when none was given.
            _settingsButton.gameObject.SetActive(buttonAction != null);
            _settingsButton.onClick.AddListener(() =>
            {
                // Passes back the item's Instance and idx so the caller knows which item was
                // clicked and at which position.
                buttonAction?.Invoke(session.Instance, idx);
            });

            Singleton<PointerCursor>.Instance.AssignHoverEvent(_hoverButton);
        }

        public void Init(PillType type, PillDataType dataType, int idx, GetOrgProgramsResponseEAD questionnaire, Color color, Action<string, int> buttonAction = null)
        {
            Id = questionnaire.Instance;
            Type = type;
            DataType = dataType;
            Data = questionnaire;
            Color = color;
            // The title is resolved once here through GetCurrentLangText, and this overload leaves
            // _targetSecondsText unchanged.
            _text.text = questionnaire.Title.GetCurrentLangText();
            _backgroundColor.color = color;

            _settingsButton.gameObject.SetActive(buttonAction != null);
            _settingsButton.onClick.AddListener(() =>
            {
                buttonAction?.Invoke(questionnaire.Instance, idx);
            });

            Singleton<PointerCursor>.Instance.AssignHoverEvent(_hoverButton);
        }

        public void OnBeginDrag(PointerEventData eventData) {
            // Passes the pill's data type, payload, sprite and colour so the dragged copy matches
            // this pill.
            Singleton<PillDragged>.Instance.Init(DataType, Data, _backgroundColor.sprite, Color, 100, 20, 2);
        }

        public void OnDrag(PointerEventData eventData) {
            Singleton<PillDragged>.Instance.UpdatePosition();
        }

        public void OnEndDrag(PointerEventData eventData) {
            Singleton<PillDragged>.Instance.Clear();
        }
    }
}
