/*
 * Popup for naming a phase. A null phase passed to ShowPopup means create mode and a non-null one
 * means edit mode. Submit rejects a blank name, then either builds a new phase and hands it to
 * OnSubmitCreate, or renames the given phase and hands it with its counter id to OnSubmitEdit.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ProgramManager
{
    public class PopupCreateEditPhase : PopupManager
    {
        public TextMeshProUGUI HeaderText;
        public InputField NameInput;

        private NTPPh _phase;
        /// <summary>
        /// Caller-supplied id passed back unchanged on edit; it defaults to -1 when the caller
        /// gives none.
        /// </summary>
        private int _phaseCounterId;

        public System.Action<NTPPh> OnSubmitCreate;
        public System.Action<int, NTPPh> OnSubmitEdit;

        public void ShowPopup(NTPPh phase, int phaseCounterId = -1)
        {
            ShowPopup();

            // Clears any red outline left by a rejected submit in an earlier showing.
            NameInput.GetComponent<CustomOutline>().RemoveColorOverride();

            if (phase != null)
            {
                NameInput.text = phase.Title;
                SubmitButton.GetComponentInChildren<TextMeshProUGUI>().text = "Save";
                HeaderText.text = "Edit Phase";
            }
            else
            {
                NameInput.text = "";
                SubmitButton.GetComponentInChildren<TextMeshProUGUI>().text = "Add";
                HeaderText.text = "Create Phase";
            }

            _phase = phase;
            _phaseCounterId = phaseCounterId;

            NameInput.Select();
        }

        public override void Submit()
        {
            int errorCounter = 0;

            // Whitespace-only names count as empty; accepted names are stored as typed,
            // surrounding spaces included.
            if (string.IsNullOrWhiteSpace(NameInput.text))
            {
                NameInput.GetComponent<CustomOutline>().OverrideColor(Color.red);
                errorCounter++;
            }

            if (errorCounter > 0)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a name", 8.0f);
                // PostSubmit runs instead of CancelFlow, so the popup stays open for correction.
                PostSubmit();
                return;
            }

            if (_phase == null)
            {
                // A new phase gets a fresh GUID as its instance, an empty description and an
                // empty, key-sorted session-group dictionary.
                _phase = new NTPPh();
                _phase.Instance = System.Guid.NewGuid().ToString();
                _phase.Title = NameInput.text;
                _phase.Description = "";
                _phase.SessionGroupDict = new SortedDictionary<int, NTPPhSG>();
                OnSubmitCreate?.Invoke(_phase);
            }
            else
            {
                // Edits change the caller's phase object in place before it is handed back.
                _phase.Title = NameInput.text;
                OnSubmitEdit?.Invoke(_phaseCounterId, _phase);
            }

            CancelFlow(true);
        }
    }
}
