/*
 * Shows the organisation's questionnaires from _programCreationManager.OrgEADs as reused child
 * rows, filtered and sorted by the search box and the sort dropdown. Start waits until OrgEADs is
 * loaded, renders once, and then re-renders on every filter change. OnEnable re-renders only after
 * that first render, so an enable before the data arrives does nothing. Create and edit hide the
 * selection page and hand control to the EAD builder, whose close callback shows the page again
 * and re-renders. Delete asks for confirmation, runs the data edit manager's DeleteEAD coroutine,
 * and on success passes the returned data to OnSaveEAD before re-rendering.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ProgramManager
{
    public class QuestionnaireList : MonoBehaviour
    {
        [Header("Setup")]
        [SerializeField]
        private ProgramCreationManager _programCreationManager = null;
        [SerializeField]
        private GameObject _selectionPage = null;
        [SerializeField]
        private EADBuilder _eadBuilder = null;
        [SerializeField]
        private Button _createButton = null;
        [SerializeField]
        private Transform _container = null;
        [SerializeField]
        private GameObject _noQuestionnaires = null;
        [SerializeField]
        private PopupConfirm _popupConfirm = null;
        [SerializeField]
        private GameObject _loader = null;
        [Header("Filters")]
        [SerializeField]
        private TMP_Dropdown _sortByDropdown = null;
        [SerializeField]
        private TMP_InputField _search = null;

        private bool _hasRenderedOnce = false;

        private void OnEnable()
        {
            if (_hasRenderedOnce)
            {
                RenderList();
            }
        }

        private IEnumerator Start()
        {
            // The container's first child stays hidden until RenderList shows rows by index.
            _container.GetChild(0).gameObject.SetActive(false);

            // WaitUntil checks the condition every frame until OrgEADs is set.
            yield return new WaitUntil(() => _programCreationManager.OrgEADs != null);

            RenderList();
            _hasRenderedOnce = true;

            _sortByDropdown.RefreshShownValue();
            // Listeners are added only after the first render, so filter changes cannot render
            // before the data exists.
            _sortByDropdown.onValueChanged.AddListener((i) => RenderList());
            _search.onValueChanged.AddListener((s) => RenderList());

            // The create button is wired and shown only when the builder is enabled. Otherwise it
            // stays hidden.
            if (_programCreationManager.IsEnableQuestionnaireBuilder)
            {
                _createButton.onClick.AddListener(() =>
                {
                    _selectionPage.SetActive(false);
                    _eadBuilder.gameObject.SetActive(true);
                    // A null questionnaire starts a new one, whereas OnEdit passes the existing
                    // questionnaire.
                    _eadBuilder.Init(_programCreationManager, null, false, () =>
                    {
                        _selectionPage.SetActive(true);
                        RenderList();
                    });
                });
                _createButton.gameObject.SetActive(true);
            }
            else
            {
                _createButton.gameObject.SetActive(false);
            }
        }

        public void RenderList()
        {
            List<GetOrgProgramsResponseEAD> eads = _programCreationManager.OrgEADs.Select(e => e.Value).ToList();

            //Filter
            eads = eads.Where(e => e.bDeleted == false).ToList();
            // Search is a case-insensitive substring match on the title in the current language.
            // An empty box skips it.
            if (!string.IsNullOrEmpty(_search.text))
            {
                eads = eads.Where(p => p.Title.GetCurrentLangText().ToLower().Contains(_search.text.ToLower())).ToList();
            }
            // Dropdown values 0 to 3 choose the sort. Any other value keeps the filtered order.
            if (_sortByDropdown.value == 0) //Newest First
            {
                eads = eads.OrderByDescending(p => p.CreatedOn.ToDateTimeAPI()).ToList();
            }
            else if (_sortByDropdown.value == 1) //Oldest First
            {
                eads = eads.OrderBy(p => p.CreatedOn.ToDateTimeAPI()).ToList();
            }
            else if (_sortByDropdown.value == 2) //A - Z
            {
                eads = eads.OrderBy(p => p.Title.GetCurrentLangText()).ToList();
            }
            else if (_sortByDropdown.value == 3) //Z - A
            {
                eads = eads.OrderByDescending(p => p.Title.GetCurrentLangText()).ToList();
            }

            //Disable extra pooled
            for (int i = eads.Count; i < _container.transform.childCount; i++)
            {
                _container.transform.GetChild(i).gameObject.SetActive(false);
            }

            if (eads.Count == 0)
            {
                _noQuestionnaires.gameObject.SetActive(true);
            }
            else
            {
                //Show
                for (int i = 0; i < eads.Count; i++)
                {
                    // A per-iteration copy is needed because all iterations share the loop
                    // variable i, so lambdas capturing eads[i] would read its final value.
                    GetOrgProgramsResponseEAD ead = eads[i];
                    var item = _container.PoolFirstChildGameObject(i);
                    item.GetComponent<QuestionnaireRow>().Init(_programCreationManager, eads[i],
                        () => OnPreview(ead), () => OnEdit(ead), () => OnDelete(ead.Instance));
                    item.SetActive(true);
                }

                _noQuestionnaires.gameObject.SetActive(false);
            }
        }

        public void OnPreview(GetOrgProgramsResponseEAD ead)
        {
            Singleton<DataManager>.Instance.EADPreview = ead;
            // Loading additively keeps the current scene open beneath the preview, which reads the
            // questionnaire from DataManager.
            SceneManager.LoadScene("Scenes/QuestionnairePreview", LoadSceneMode.Additive);
        }

        public void OnEdit(GetOrgProgramsResponseEAD ead)
        {
            _selectionPage.SetActive(false);
            _eadBuilder.gameObject.SetActive(true);
            _eadBuilder.Init(_programCreationManager, ead, false, () =>
            {
                _selectionPage.SetActive(true);
                RenderList();
            });
        }

        public void OnDelete(string eadId)
        {
            _popupConfirm.ShowPopup("ARE YOU SURE YOU WANT TO DELETE THIS QUESTIONNAIRE?", WarningColor.Yellow,
                "YES, DELETE IT", "No", false, true, null, false);

            // Listeners are replaced so only this delete runs when the user confirms.
            _popupConfirm.OnContinue.RemoveAllListeners();
            _popupConfirm.OnContinue.AddListener(() =>
            {
                _loader.SetActive(true);
                StartCoroutine(Singleton<DataEditManager>.Instance.DeleteEAD(eadId, (isSuccess, eads) =>
                {
                    // The loader is hidden on both success and failure.
                    _loader.SetActive(false);
                    if (isSuccess)
                    {
                        NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The questionnaire has been deleted.", 8.0f);
                        _programCreationManager.OnSaveEAD(eads, eadId, false, false);

                        RenderList();
                    }
                    else
                    {
                        NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8f);
                    }
                }));
            });
        }
    }
}
