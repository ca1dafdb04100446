/*
 * Renders one questionnaire in the list: its title, question and page counts, its creation date or
 * a default label, and the programs that use it. The buttons call stored delegates, so calling
 * Init again on a reused row swaps the actions without adding listeners. Start runs once, so the
 * edit and delete group visibility is fixed by the manager's flag at that time. Start reads
 * _programCreationManager, so Init must come before the row is first activated.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ProgramManager
{
    public class QuestionnaireRow : MonoBehaviour
    {
        [SerializeField]
        private Button _previewButton = null;
        [SerializeField]
        private TMP_Text _previewText = null;
        [SerializeField]
        private TMP_Text _details = null;
        [SerializeField]
        private TMP_Text _date = null;
        [SerializeField]
        private GameObject _programsAssignedNone = null;
        [SerializeField]
        private GameObject _programsAssigned = null;
        [SerializeField]
        private TMP_Text _programsAssignedText = null;
        [SerializeField]
        private DropdownAction _programsAssignedDropdown = null;
        [SerializeField]
        private GameObject _editDeleteGroup = null;
        [SerializeField]
        private Button _settings = null;
        [SerializeField]
        private Button _delete = null;

        private System.Action _onPreview = null;
        private System.Action _onEdit = null;
        private System.Action _onDelete = null;
        private ProgramManager.ProgramCreationManager _programCreationManager = null;

        private void Start()
        {
            // The lambda reads the field at click time, so it picks up the latest delegate from
            // Init.
            _previewButton.onClick.AddListener(() => _onPreview());

            if (_programCreationManager.IsEnableQuestionnaireBuilder)
            {
                _settings.onClick.AddListener(() => _onEdit());
                _delete.onClick.AddListener(() => _onDelete());
                _editDeleteGroup.SetActive(true);
            }
            else
            {
                _editDeleteGroup.SetActive(false);
            }
        }

        public void Init(ProgramManager.ProgramCreationManager programCreationManager, GetOrgProgramsResponseEAD ead,
            System.Action onPreview, System.Action onEdit, System.Action onDelete)
        {
            _onPreview = onPreview;
            _onEdit = onEdit;
            _onDelete = onDelete;
            _programCreationManager = programCreationManager;

            //Details
            _previewText.text = ead.Title.GetCurrentLangText();
            // Each top-level item counts as a page.
            int numPages = ead.Items.Count;
            int numQuestions = GetNumberOfQuestions(ead.Items);
            string questionString = numQuestions == 1 ? "question" : "questions";
            string pageString = numPages == 1 ? "page" : "pages";
            _details.text = $"{numQuestions} {questionString} / {numPages} {pageString}";
            // Preview is disabled for a questionnaire with no questions.
            _previewButton.interactable = numQuestions > 0;

            //Date
            _date.text = ead.IsDefault ? "Default Questionnaire" : ead.CreatedOn.ToDateStringPretty();

            //Programs used
            if (ead.UsedInNTp.Count > 0)
            {
                _programsAssignedNone.SetActive(false);
                _programsAssigned.SetActive(true);

                string programString = ead.UsedInNTp.Count == 1 ? "program" : "programs";
                _programsAssignedText.text = $"Used in {ead.UsedInNTp.Count} {programString}";

                //Populate programs
                Dictionary<string, GetOrgProgramsResponseNTP> ntps = _programCreationManager.ProgramsByTitle(ead.UsedInNTp);
                // The first callback argument is ignored. Choosing a program opens its preview.
                _programsAssignedDropdown.Fill(ntps, (_, program) =>
                {
                    _programCreationManager.ShowPreviewProgram(program);
                });

                // A questionnaire used by any program cannot be deleted, and a default one cannot
                // be deleted either.
                _delete.interactable = false;
            }
            else
            {
                _programsAssignedNone.SetActive(true);
                _programsAssigned.SetActive(false);
                _delete.interactable = !ead.IsDefault;
            }

            // Default questionnaires cannot be edited.
            _settings.interactable = !ead.IsDefault;
        }

        /// <summary>
        /// Counts questions three levels down: pages, their sub-items, and each sub-item's items.
        /// Example: two pages, each with one sub-item holding 3 and 4 items, gives 7.
        /// </summary>
        private int GetNumberOfQuestions(List<EADItem> eadItems)
        {
            int c = 0;
            for (int i = 0; i < eadItems.Count; i++)
            {
                for (int j = 0; j < eadItems[i].Items.Count; j++)
                {
                    c += eadItems[i].Items[j].Items.Count;
                }
            }

            return c;
        }
    }
}
