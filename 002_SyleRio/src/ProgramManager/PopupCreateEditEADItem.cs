/*
 * One popup serves both creating and editing a page: ShowPopup switches the header and submit
 * label by isNew and fills the name, Submit reports the trimmed name through OnSubmit, and the
 * delete button reports through OnDelete. Both of these paths then close the popup.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace ProgramManager
{
    public class PopupCreateEditEADItem : PopupManager
    {
        [Header("Setup")]
        [SerializeField] private Button _delete;
        [SerializeField] private TMP_Text _headerText;
        [SerializeField] private TMP_InputField _nameInput;

        public Action<String> OnSubmit { get; set; }
        public Action OnDelete { get; set; }

        /// <summary>
        /// Wires the delete button after base setup; the callback runs before the popup closes, so
        /// a handler sees the popup still open.
        /// </summary>
        public override void Start()
        {
            base.Start();

            _delete.onClick.AddListener(() => {
                OnDelete();
                CancelFlow(true);
            });
        }

        public void ShowPopup(string name, bool isNew)
        {
            ShowPopup();

            if(isNew)
            {
                SubmitButton.GetComponentInChildren<TMP_Text>().text = "Add";
                _headerText.text = "Create Page";
            }
            else
            {
                SubmitButton.GetComponentInChildren<TMP_Text>().text = "Save";
                _headerText.text = "Edit Page";
            }

            _nameInput.text = name;
            _nameInput.Select();
        }

        public override void Submit()
        {
            // The text is trimmed but not checked, so an all-space name reaches OnSubmit as an
            // empty string.
            OnSubmit(_nameInput.text.Trim());
            CancelFlow(true);
        }
    }
}
