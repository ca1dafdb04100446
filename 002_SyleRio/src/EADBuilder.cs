/*
 * Runs an editor for a questionnaire whose pages (EADItems) each hold sub-items of questions. Init
 * takes an existing questionnaire or null and fills EADItems from it, or starts an empty list. It
 * then hands itself to the page manager, which reads and changes EADItems directly. Preview and
 * Save both run IsAllQuestionsValid first. Preview gives the working list to DataManager and loads
 * a preview scene additively, while Save also checks the title and sends the questionnaire through
 * DataEditManager. On success, Save and Delete report to ProgramCreationManager.OnSaveEAD and then
 * Close, which clears the preview and calls the onClose callback.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ProgramManager;

public class EADBuilder : MonoBehaviour
{
    /// <summary>
    /// The working list of pages. Init replaces it on each call, and EADBuilderPageManager adds,
    /// removes, reorders and renames entries in it in place.
    /// </summary>
    public List<EADItem> EADItems { get; private set; }
    [Header("Setup")]
    [SerializeField] private EADBuilderPageManager _eadBuilderPageManager;
    [SerializeField] private TMP_InputField _titleInput;
    [SerializeField] private Button _close;
    [SerializeField] private Button _delete;
    [SerializeField] private Button _preview;
    [SerializeField] private Button _save;
    [SerializeField] private GameObject _loader;

    public PopupConfirm PopupConfirm;
    private DataManager _dataManager;
    private bool _isFromProgramBuilder;
    private Action _onClose;
    /// <summary>
    /// The questionnaire being edited, or null when creating a new one. Its Instance is the edit
    /// key passed by Save and the target of Delete.
    /// </summary>
    private GetOrgProgramsResponseEAD _ead;
    private ProgramCreationManager _programCreationManager;

    /// <summary>
    /// Button listeners are added only here, so calling Init again for another questionnaire does
    /// not stack click handlers.
    /// </summary>
    public void Start()
    {
        _dataManager = DataManager.Instance;

        _preview.onClick.AddListener(Preview);
        _save.onClick.AddListener(Save);
        _delete.onClick.AddListener(Delete);
        _close.onClick.AddListener(Close);
    }

    public void Init(ProgramCreationManager programCreationManager, GetOrgProgramsResponseEAD ead, bool isFromProgramBuilder, Action onClose)
    {
        _programCreationManager = programCreationManager;
        _isFromProgramBuilder = isFromProgramBuilder;
        _ead = ead;
        // A null ead means a new questionnaire, so Delete is hidden because there is no Instance
        // to delete. The list starts empty, and the page manager then adds a first page.
        if (_ead != null)
        {
            _delete.gameObject.SetActive(true);
            EADItems = Extensions.DeepClone(ead.Items);
        }
        else
        {
            _delete.gameObject.SetActive(false);
            EADItems = new List<EADItem>();
        }
        _onClose = onClose;
        _titleInput.text = ead != null ? ead.Title.GetCurrentLangText() : "";
        // Must come after EADItems is set, because the page manager builds one tab per entry in
        // it.
        _eadBuilderPageManager.Init(this);
    }

    private void Preview()
    {
        string errors;
        if (!IsAllQuestionsValid(out errors))
        {
            // Clears any continue handler left by an earlier popup so it does not fire from this
            // error popup.
            _programCreationManager.PopupConfirm.OnContinue.RemoveAllListeners();
            _programCreationManager.PopupConfirm.ShowPopup(errors, WarningColor.Red, "OK", "No", true, false, null, true);
            return;
        }
        
        // The preview gets a fresh questionnaire holding the working EADItems, so unsaved edits
        // are what the additively loaded scene is given.
        _dataManager.EADPreview = new GetOrgProgramsResponseEAD();
        _dataManager.EADPreview.Items = EADItems;
        SceneManager.LoadScene("Scenes/QuestionnairePreview", LoadSceneMode.Additive);
    }

    private void Save()
    {
        string errors;
        if (!IsAllQuestionsValid(out errors))
        {
            _programCreationManager.PopupConfirm.OnContinue.RemoveAllListeners();
            _programCreationManager.PopupConfirm.ShowPopup(errors, WarningColor.Red, "OK", "No", true, false, null, true);
            return;
        }
        // Empty for a new questionnaire, otherwise the edited one's Instance. The same value goes
        // to both ProgramsEAD and OnSaveEAD.
        string editInstance = _ead != null ? _ead.Instance : "";
        string title = _titleInput.text;
        // The title must be non-empty and made only of word characters, hyphens, whitespace and
        // the symbols ! ' @ # $ % ^ & * ( ) _ +. For example, "Intake form (v2)" passes, while
        // "Intake: form" fails on the colon.
        if (title.Length == 0 || !Regex.Match(title, @"^[\w\-\s!'@#$%^&*()_+]+$", RegexOptions.IgnoreCase).Success)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "The name should not be empty or contain any symbol.", 8f);
            return;
        }
        // The loader stays on until the callback runs, whichever way the save ends.
        _loader.SetActive(true);
        StartCoroutine(Singleton<DataEditManager>.Instance.ProgramsEAD(new OrgProgramsEAD()
        {
            Title = title,
            EADItems = EADItems
        }, editInstance, (bool success, GetOrgProgramsResponseEAD[] EADArray, string error) =>
        {
            _loader.SetActive(false);
            if (success)
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The questionnaire has been saved.", 8f);
                // Passes true here, while Delete makes the same call with false.
                _programCreationManager.OnSaveEAD(EADArray, editInstance, true, _isFromProgramBuilder);
                Close();
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, error, 8f);
            }
        }));
    }

    private void Delete()
    {
        PopupConfirm.ShowPopup("ARE YOU SURE YOU WANT TO DELETE THIS QUESTIONNAIRE?", WarningColor.Yellow, "YES, DELETE IT", "No", false, true, null, false);
        // Handlers are cleared after the popup is shown, so only this questionnaire's delete runs
        // on continue.
        PopupConfirm.OnContinue.RemoveAllListeners();
        PopupConfirm.OnContinue.AddListener(() =>
        {
            _loader.SetActive(true);
            // Reads _ead.Instance. Delete is reachable only after Init received a non-null ead,
            // because the button is hidden otherwise.
            StartCoroutine(Singleton<DataEditManager>.Instance.DeleteEAD(_ead.Instance, (bool isSuccess, GetOrgProgramsResponseEAD[] eads) =>
            {
                _loader.SetActive(false);
                if (isSuccess)
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The questionnaire has been deleted.", 8f);
                    _programCreationManager.OnSaveEAD(eads, _ead.Instance, false, _isFromProgramBuilder);
                    Close();
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8f);
                }
            }));
        });
    }

    private void Close()
    {
        // Drops the preview data set by Preview before the builder hides itself.
        _dataManager.EADPreview = null;
        gameObject.SetActive(false);
        _onClose?.Invoke();
    }

    /// <summary>
    /// Collects, per page, the numbers of questions whose English title is blank, and builds one
    /// error line per page that has any. Numbering restarts at Q1 in every sub-item, so a page with
    /// two sub-items that each have a blank first question reports "Q1, Q1". The errors text is
    /// always assigned, even when the method returns true, in which case it holds only the heading.
    /// </summary>
    private bool IsAllQuestionsValid(out string errors)
    {
        errors = "";
        List<string> emptySections = new List<string>();
        for (int i = 0; i < EADItems.Count; i++)
        {
            List<string> currentEmptyQuestions = new List<string>();
            foreach (EADSubItem eadSubItem in EADItems[i].Items)
            {
                for (int j = 0; j < eadSubItem.Items.Count; j++)
                {
                    if(string.IsNullOrWhiteSpace(eadSubItem.Items[j].Title.en))
                    {
                        currentEmptyQuestions.Add($"Q{j + 1}");
                    }
                }
            }
            if (currentEmptyQuestions.Count > 0)
            {
                string sectionName = EADItems[i].Title.en;
                if (string.IsNullOrWhiteSpace(sectionName))
                {
                    // Untitled pages are named by position; for example, the third page becomes
                    // "Page 3".
                    sectionName = $"Page {i + 1}";
                }
                emptySections.Add($"{sectionName} ({string.Join(", ", currentEmptyQuestions)})");
            }
        }
        errors = "Questions cannot be empty:\n" + string.Join("\n", emptySections);
        return emptySections.Count == 0;
    }
}
