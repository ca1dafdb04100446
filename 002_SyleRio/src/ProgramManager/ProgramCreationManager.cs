/*
 * Runs the program management screen. It loads the organization's programs, phases, sessions and
 * questionnaires in one request and indexes them by instance id. It then switches among the
 * program list, the create/edit wizard and a read-only preview. Most other methods read Data and
 * the OrgNTPPh, OrgNTe and OrgEADs dictionaries, so FetchOrgPrograms must finish before they run.
 * Create, edit and duplicate all fill the same wizard fields and differ mainly in _editProgram,
 * which tells SaveProgram whether to update an existing program or create a new one. After save,
 * archive and restore calls succeed, the cached data is patched in place and the lists are redrawn
 * without a second fetch.
 */
using SyleRio.Onboarding;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProgramManager
{
    public class ProgramCreationManager : MonoBehaviour
    {
        /// <summary>
        /// Pill tints used when RefreshSessionQuestionnaireLists rebuilds the side lists: default
        /// sessions get DefaultSessionColor and custom sessions get CustomSessionColor.
        /// </summary>
        [Header("Colors")]
        public Color DefaultSessionColor = new Color(0.46f, 0.69f, 0.75f);
        public Color CustomSessionColor = new Color(0.80f, 0.76f, 0.69f);
        public Color EmptySessionSlotColor = new Color(0.46f, 0.69f, 0.75f);
        /// <summary>
        /// Questionnaire pills follow the same split: default entries use DefaultQuestionnaireColor
        /// and custom entries use CustomQuestionnaireColor.
        /// </summary>
        public Color DefaultQuestionnaireColor = new Color(0.53f, 0.83f, 0.60f);
        public Color CustomQuestionnaireColor = new Color(0.53f, 0.83f, 0.60f);
        public Color EmptyQuestionnaireSlotColor = new Color(0.53f, 0.83f, 0.60f);

        [Header("UI GameObjects")]
        public GameObject LoaderBlocker;
        /// <summary>
        /// Shared by archive, restore and cancel. Each of them removes earlier OnContinue listeners
        /// before adding its own, so only the latest requested action runs.
        /// </summary>
        public PopupConfirm PopupConfirm;

        [Header("Tab Selection")]
        public TabActionManager SelectionPageTabs;
        /// <summary>
        /// One page per SelectionPageTabs index; ChangeSelectionPage activates only the page whose
        /// position matches the selected tab.
        /// </summary>
        public GameObject[] SelectionPages;

        [Header("Selection Page")]
        public GameObject SelectionPage;
        public ProgramList ProgramList;

        [Header("Program")]
        public GameObject CreateProgramWrapper;
        public TextMeshProUGUI ProgramPageTitle;
        public Wizard ProgramWizard;
        public PopupTrainerProgramVisibility PopupTrainerProgramVisibility;
        public Button ProgramCreationProgramVisibility;
        public TMP_InputField ProgramName;
        public TMP_InputField ProgramDescription;
        public TMP_Dropdown CategoryDropdown;
        public CheckboxesGrid PurposesGrid;
        
        public PhaseManager ProgramPhaseManager;
        public TabActionManager ProgramSessionQuestionnaireTabs;
        /// <summary>
        /// Indexed the same way as ProgramSessionQuestionnaireTabs; ChangeSessionQuestionnairePage
        /// keeps exactly one of them active.
        /// </summary>
        public GameObject[] ProgramSessionQuestionnairePages;
        public Transform ProgramDefaultSessionList;
        public Transform ProgramCustomSessionList;
        public Transform ProgramDefaultQuestionnaireList;
        public Transform ProgramCustomQuestionnaireList;
        /// <summary>
        /// Both slots get this manager through Init after every successful fetch, once the
        /// dictionaries they may read are built.
        /// </summary>
        public QuestionnaireAllSlot QuestionnaireAllSlotPre;
        public QuestionnaireAllSlot QuestionnaireAllSlotPost;
        public GameObject SessionPillPrefab;
        public GameObject QuestionnairePillPrefab;
        public GameObject CreateQuestionnaire;

        /// <summary>
        /// While a save request is in flight, the save and close buttons are made non-interactable
        /// and ProgramLoader is shown; all three are restored when the callback runs, on success or
        /// failure.
        /// </summary>
        public Button ProgramSaveButton;
        public GameObject ProgramLoader;
        public Button ProgramCloseButton;

        public Button CreateNewSessionButton;
        public Button CreateNewEADButton;

        [Header("Preview Program")]
        public GameObject PreviewProgramWrapper;
        public CanvasGroup PreviewCanvasGroup;
        public TextMeshProUGUI PreviewProgramTitle;
        public TextMeshProUGUI PreviewProgramDescription;
        public TextMeshProUGUI PreviewProgramPurpose;
        public TextMeshProUGUI PreviewProgramCreatedBy;
        public PhaseManager PreviewPhaseManager;
        /// <summary>
        /// One frame after the preview starts fading in, the height of LeftContentRectTransform is
        /// copied into LeftContentLayoutElement.preferredHeight.
        /// </summary>
        public RectTransform LeftContentRectTransform;
        public LayoutElement LeftContentLayoutElement;
        /// <summary>
        /// Length of the preview fade-in in seconds. At zero or below, the fade loop is skipped and
        /// the alpha jumps straight to 1.
        /// </summary>
        public float PreviewFadeDuration = 0.1f;
        public Button ProgramPreviewProgramVisibility;
        public Button PreviewProgramButtonBack;
        public Button PreviewProgramButtonClose;
        public Button PreviewProgramButtonEdit;

        [Header("Edit Session/EAD")]
        public GameObject PopupsParent;
        public SessionList SessionList;
        public SessionCreate SessionCreate;
        public EADBuilder EADBuilder;

        [Header("Edit Program")]
        public PopupEditProgram PopupEditProgram;
        public PopupDeleteProgramError PopupDeleteProgramError;

        /// <summary>
        /// Raw response of the last fetch. OnSaveNTe, OnSaveEAD and SaveProgram later replace its
        /// NTe, EAD, NTp and NTPPh arrays with server results.
        /// </summary>
        [HideInInspector] public GetOrgProgramsResponseData Data;
        /// <summary>
        /// Lookup tables keyed by Instance. Organization entries are added first; a preset is added
        /// only when no organization entry has the same key, so on a clash the organization entry
        /// wins.
        /// </summary>
        [HideInInspector] public Dictionary<string, GetOrgProgramsResponseNTPPh> OrgNTPPh;
        [HideInInspector] public Dictionary<string, GetOrgProgramsResponseNTe> OrgNTe;
        [HideInInspector] public Dictionary<string, GetOrgProgramsResponseEAD> OrgEADs;
        /// <summary>
        /// Set by FillPreviewPage before PreviewPhaseManager.Init, which receives this manager, so
        /// the preview phase view can read it.
        /// </summary>
        [HideInInspector] public PreviewQuestionnaireType PreviewQuestionnaireType;
        /// <summary>
        /// True at start, so the first OnEnable fetches. It is cleared right after, so later
        /// re-enables reuse the cached data unless something sets it true again.
        /// </summary>
        public bool IsReloadData = true;
        /// <summary>
        /// Receives the page index chosen by ChangeSessionQuestionnairePage each time it runs.
        /// </summary>
        public System.Action<int> OnProgramBuilderTabChange;

        public System.Action OnQuestionnaireApplyPre;
        public System.Action OnQuestionnaireAllApplyPre;
        [HideInInspector] public GetOrgProgramsResponseEAD QuestionnaireOnAllPre;
        public System.Action OnQuestionnaireApplyPost;
        public System.Action OnQuestionnaireAllApplyPost;
        [HideInInspector] public GetOrgProgramsResponseEAD QuestionnaireOnAllPost;

        /// <summary>
        /// Trimmed, lower-cased titles of every program in Data.NTp, archived ones included.
        /// IsValidProgramName uses them to reject duplicate names.
        /// </summary>
        List<string> _orgNTpNames;

        /// <summary>
        /// Program being edited. It is null while creating or duplicating, and then SaveProgram
        /// sends an empty instance.
        /// </summary>
        GetOrgProgramsResponseNTP _editProgram;
        /// <summary>
        /// Admin exclusion value for the program on screen, shared by the wizard and the preview.
        /// Every opener resets it from its program, or to "" for a new one, before a visibility
        /// popup can change it; SaveProgram sends it as excludedAdmins.
        /// </summary>
        string _programExcludedAdmins;

        /// <summary>
        /// These flags make the "program creation" and "program creation phase" load-page events
        /// fire at most once per component lifetime.
        /// </summary>
        bool _isCreateProgramPageLoaded;
        bool _isManagePhasePageLoaded;

        /// <summary>
        /// The user must be an advanced admin, and in addition one of these must hold: the org flag
        /// is on, or the full license's PaymentType equals one of the two listed strings. If
        /// Licenses or Full is null, the ?. comparisons are false and only the org flag can enable
        /// it.
        /// </summary>
        public bool IsEnableQuestionnaireBuilder => (Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedAdmin &&
            (Singleton<DataManager>.Instance.OrganizationInfo.OrgDetails.IsQuestionnaireBuilderEnabled ||
            Singleton<DataManager>.Instance.Licenses?.Full?.PaymentType == "restriction-mid" ||
            Singleton<DataManager>.Instance.Licenses?.Full?.PaymentType == "restriction-enterprise"));

        void Awake()
        {
            // Awake shows the list, so the wizard and preview wrappers are hidden before any data
            // exists.
            SetProgramTab(ProgramsTabs.ProgramList);
        }

        void OnEnable()
        {
            // Fetches only when a reload was requested. The flag is cleared right away, even
            // though the request is still pending.
            if(IsReloadData)
            {
                FetchOrgPrograms();
                IsReloadData = false;
            }
        }

        void Start()
        {
            // Both tab handlers call with the default index of -1, so the page shown follows the
            // tab's own current selection.
            SelectionPageTabs.OnSelectEvent = () =>
            {
                ChangeSelectionPage();
            };
            ProgramSessionQuestionnaireTabs.OnSelectEvent = () =>
            {
                ChangeSessionQuestionnairePage();
            };

            // Back and close on the preview do the same thing: the preview holds no unsaved wizard
            // state, so both just return to the list.
            PreviewProgramButtonBack.onClick.AddListener(() =>
            {
                SetProgramTab(ProgramsTabs.ProgramList);
            });

            PreviewProgramButtonClose.onClick.AddListener(() =>
            {
                SetProgramTab(ProgramsTabs.ProgramList);
            });

            CreateNewSessionButton.onClick.AddListener(ClickCreateNewSessionType);
            CreateNewEADButton.onClick.AddListener(ClickCreateNewEAD);

            // The list calls back into this manager to create, preview, open the edit popup and
            // restore, so list rows never touch the cached data directly.
            ProgramList.Init(CreateProgram, ShowPreviewProgram, ShowEditProgramPopup, RestoreProgram);

            // Hidden once at start for non-advanced admins. ShowPreviewProgram changes this button
            // only for advanced admins, so it stays hidden for everyone else.
            if (!Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedAdmin)
            {
                PreviewProgramButtonEdit.gameObject.SetActive(false);
            }
        }

        void FetchOrgPrograms()
        {
            LoaderBlocker.gameObject.SetActive(true);
            // The GET request runs as a coroutine on DataManager. All indexing and UI refreshes
            // happen inside this callback, once the response has arrived.
            Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<GetOrgProgramsResponse>(Singleton<DataManager>.Instance, "Programs/GetOrgPrograms", (GetOrgProgramsResponse data) =>
            {
                LoaderBlocker.gameObject.SetActive(false);
                // If the result is anything other than "Success", the old Data and dictionaries
                // are left untouched and only an error notification is shown.
                if (data.Result == "Success")
                {
                    Data = data.Data;
                    // Default programs get CreatedOn overwritten with DateTime.MinValue in the
                    // "d/M/yyyy h:mm:ss tt" format. FillPreviewPage never shows a date for default
                    // programs.
                    for (int i = 0; i < Data.NTp.Length; i++)
                    {
                        if (Data.NTp[i].IsDefault)
                        {
                            Data.NTp[i].CreatedOn = DateTime.MinValue.ToString("d/M/yyyy h:mm:ss tt");
                        }
                    }
                    _orgNTpNames = new List<string>();
                    for (int i = 0; i < Data.NTp.Length; i++)
                    {
                        // Titles are normalized the same way IsValidProgramName normalizes input,
                        // e.g. "  Core Plan " becomes "core plan", so the lookup ignores case and
                        // surrounding spaces.
                        _orgNTpNames.Add(Data.NTp[i].sTitle.Trim().ToLower());
                    }
                    OrgNTPPh = new Dictionary<string, GetOrgProgramsResponseNTPPh>();
                    for (int i = 0; i < Data.NTPPh.Length; i++)
                    {
                        // Dictionary.Add throws ArgumentException if two phases in Data.NTPPh
                        // share an Instance. Presets go through ContainsKey, so a preset with the
                        // same id as an organization phase is skipped.
                        OrgNTPPh.Add(Data.NTPPh[i].Instance, Data.NTPPh[i]);
                    }
                    for (int i = 0; i < Data.NTPPhPreset.Length; i++)
                    {
                        if (!OrgNTPPh.ContainsKey(Data.NTPPhPreset[i].Instance))
                        {
                            OrgNTPPh.Add(Data.NTPPhPreset[i].Instance, Data.NTPPhPreset[i]);
                        }
                    }
                    OrgNTe = new Dictionary<string, GetOrgProgramsResponseNTe>();
                    for (int i = 0; i < Data.NTe.Length; i++)
                    {
                        OrgNTe.Add(Data.NTe[i].Instance, Data.NTe[i]);
                    }
                    for (int i = 0; i < Data.NTePreset.Length; i++)
                    {
                        if (!OrgNTe.ContainsKey(Data.NTePreset[i].Instance))
                        {
                            OrgNTe.Add(Data.NTePreset[i].Instance, Data.NTePreset[i]);
                        }
                    }
                    OrgEADs = new Dictionary<string, GetOrgProgramsResponseEAD>();
                    for (int i = 0; i < Data.EAD.Length; i++)
                    {
                        OrgEADs.Add(Data.EAD[i].Instance, Data.EAD[i]);
                    }
                    for (int i = 0; i < Data.EADPreset.Length; i++)
                    {
                        if (!OrgEADs.ContainsKey(Data.EADPreset[i].Instance))
                        {
                            OrgEADs.Add(Data.EADPreset[i].Instance, Data.EADPreset[i]);
                        }
                    }
                    // The refreshes run only after all three dictionaries are complete, because
                    // the session and questionnaire lists are drawn from OrgNTe and OrgEADs.
                    RefreshProgramList();
                    RefreshSessionQuestionnaireLists();
                    RefreshPurposeList();
                    QuestionnaireAllSlotPre.Init(this);
                    QuestionnaireAllSlotPost.Init(this);

                    // The visibility buttons on the wizard and preview appear only for a super
                    // admin who is also an advanced admin, and only when the organization has at
                    // least one admin to exclude.
                    bool showPopupVisibility = Singleton<DataManager>.Instance.IsSuperAdmin() && Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedAdmin && Data.Admins.Count > 0;
                    ProgramCreationProgramVisibility.gameObject.SetActive(showPopupVisibility);
                    ProgramPreviewProgramVisibility.gameObject.SetActive(showPopupVisibility);
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "Error fetching organization programs", 8f);
                }
            }, null, false));
        }

        public void RefreshProgramList()
        {
            // Passes every program, including archived ones with bDeleted set; ProgramList decides
            // how each is shown.
            ProgramList.RefreshProgramList(Data.NTp);
        }

        public void ChangeSelectionPage(int index = -1)
        {
            // A negative index keeps the tab's current selection and only re-syncs the pages; a
            // non-negative index moves the tab first.
            if (index >= 0)
            {
                SelectionPageTabs.SetSelectedIndex(index);
            }
            for (int i = 0; i < SelectionPages.Length; i++)
            {
                SelectionPages[i].SetActive(i == SelectionPageTabs.GetSelectedIndex());
            }
        }

        public void ChangeSessionQuestionnairePage(int index = -1)
        {
            // Only an index above 0 overrides the tab. With 0 or a negative value the tab's
            // current selection is used. For example, ChangeSessionQuestionnairePage(1) shows page
            // 1 whatever the tab says, and the tab itself is not moved.
            int selectedIndex = index > 0 ? index : ProgramSessionQuestionnaireTabs.GetSelectedIndex();
            for (int i = 0; i < ProgramSessionQuestionnairePages.Length; i++)
            {
                ProgramSessionQuestionnairePages[i].SetActive(i == selectedIndex);
            }
            OnProgramBuilderTabChange?.Invoke(selectedIndex);
        }

        public void ShowEditProgramPopup(GetOrgProgramsResponseNTP program)
        {
            // The popup gets this manager along with the program, so it can call back into it.
            PopupEditProgram.ShowPopup(this, program);
        }

        public void CreateProgram()
        {
            // With _editProgram null, a later SaveProgram sends an empty instance and the server
            // creates a new program.
            _editProgram = null;

            ProgramName.text = "";
            ProgramDescription.text = "";
            CategoryDropdown.value = 0;
            PurposesGrid.SelectFirstItem();
            _programExcludedAdmins = "";
            // Old listeners are removed before adding this one, so the button opens exactly one
            // popup, bound to the program now on screen. The popup callback only updates
            // _programExcludedAdmins, which SaveProgram sends.
            ProgramCreationProgramVisibility.onClick.RemoveAllListeners();
            ProgramCreationProgramVisibility.onClick.AddListener(() =>
            {
                PopupTrainerProgramVisibility.ShowPopup("", Data.Admins, _programExcludedAdmins, false, (string excludedAdmins) =>
                {
                    _programExcludedAdmins = excludedAdmins;
                });
            });

            // A temporary program whose phase list is every preset phase instance, in preset
            // order, so a new program opens with the presets already placed.
            GetOrgProgramsResponseNTP tempProgramData = new GetOrgProgramsResponseNTP();
            tempProgramData.NTPPh = new string[Data.NTPPhPreset.Length];
            for (int i = 0; i < Data.NTPPhPreset.Length; i++)
            {
                tempProgramData.NTPPh[i] = Data.NTPPhPreset[i].Instance;
            }
            ProgramPhaseManager.Init(this, tempProgramData, false);

            ProgramPageTitle.text = "Create a Program";
            // The wizard always restarts on its first tab, where the name and purpose are entered.
            ProgramWizard.SelectTab(0);
            SetProgramTab(ProgramsTabs.CreateProgram);
        }

        public void EditProgram(GetOrgProgramsResponseNTP program)
        {
            // Setting _editProgram makes SaveProgram send this program's Instance, and makes
            // HideProgramCreation compare the fields against it before cancelling.
            _editProgram = program;

            ProgramWizard.SelectTab(0);
            SetProgramTab(ProgramsTabs.CreateProgram);

            ProgramName.text = program.sTitle;
            ProgramDescription.text = program.sLDesc;
            // "core" maps to 0 and "baseline" to 1; any other category, empty included, maps to 2,
            // which GetCategoryString turns back into "".
            CategoryDropdown.value = GetCategoryIndex(program.Category);
            PurposesGrid.SelectItem(program.Purpose);
            _programExcludedAdmins = program.ExcludedAdmins;
            ProgramCreationProgramVisibility.onClick.RemoveAllListeners();
            ProgramCreationProgramVisibility.onClick.AddListener(() =>
            {
                // The popup is bound to this program's Instance and starts from its current
                // exclusion list.
                PopupTrainerProgramVisibility.ShowPopup(program.Instance, Data.Admins, _programExcludedAdmins, false, (string excludedAdmins) =>
                {
                    _programExcludedAdmins = excludedAdmins;
                });
            });

            // The phase editor loads the program's own phases, not the presets.
            ProgramPhaseManager.Init(this, program, false);

            ProgramPageTitle.text = "Edit a Program";
        }

        public void DuplicateProgram(GetOrgProgramsResponseNTP program)
        {
            // _editProgram stays null, so saving creates a new program with the source's phases
            // and settings.
            _editProgram = null;

            ProgramWizard.SelectTab(0);
            SetProgramTab(ProgramsTabs.CreateProgram);

            // The copy's name is the title plus " (Copy)", e.g. "Plan" becomes "Plan (Copy)". It
            // must still pass IsValidProgramName, including the 60-character limit, so a
            // 55-character title becomes 62 characters and is rejected.
            ProgramName.text = program.sTitle + " (Copy)";
            ProgramDescription.text = program.sLDesc;
            CategoryDropdown.value = GetCategoryIndex(program.Category);
            PurposesGrid.SelectItem(program.Purpose);
            _programExcludedAdmins = program.ExcludedAdmins;
            ProgramCreationProgramVisibility.onClick.RemoveAllListeners();
            ProgramCreationProgramVisibility.onClick.AddListener(() =>
            {
                PopupTrainerProgramVisibility.ShowPopup(program.Instance, Data.Admins, _programExcludedAdmins, false, (string excludedAdmins) =>
                {
                    _programExcludedAdmins = excludedAdmins;
                });
            });

            ProgramPhaseManager.Init(this, program, false);

            ProgramPageTitle.text = "Copy a Program";
        }

        public void DeleteProgram(GetOrgProgramsResponseNTP program)
        {
            // Archiving is reversible: the program is only flagged, and RestoreProgram can bring
            // it back.
            PopupConfirm.ShowPopup("Are you sure you want to archive " + program.sTitle + "? The program can be restored later if you change your mind.", WarningColor.Red, "Yes", "No", false, false, null, true);
            PopupConfirm.OnContinue.RemoveAllListeners();
            PopupConfirm.OnContinue.AddListener(() =>
            {
                // The callback has three outcomes: success, a refusal that lists the users the
                // program is assigned to (shown in its own popup), or a generic error.
                StartCoroutine(Singleton<DataEditManager>.Instance.DeleteProgram(program.Instance, (result) =>
                {
                    if(result != null && result.Result == "Success")
                    {
                        NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Program has been archived.", 8f);
                        // The cached program is flagged rather than removed, so the list can still
                        // show it and a restore only has to flip the flag back.
                        for (int i = 0; i < Data.NTp.Length; i++)
                        {
                            if (Data.NTp[i].Instance == program.Instance)
                            {
                                Data.NTp[i].bDeleted = true;
                                break;
                            }
                        }
                        // Also drops the program from the "used in" lists of every session and
                        // questionnaire and from the organization's program list, so other screens
                        // stop offering it.
                        RemoveFromUsedInLists(program.Instance);
                        RefreshProgramList();
                        Singleton<DataManager>.Instance.OrganizationInfo.RemoveProgram(program.Instance);
                    }
                    else if (result != null && result.Data != null && result.Data.Users != null && result.Data.Users.Length > 0)
                    {
                        PopupDeleteProgramError.ShowPopup(result.Data, program.sTitle);
                    }
                    else
                    {
                        NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8f);
                    }
                }));
            });
        }

        /// <summary>
        /// Removes the program id from UsedInNTp on organization and preset sessions and on
        /// organization questionnaires. The dictionaries hold the same objects as the arrays, so
        /// many lists are visited twice, and the second pass finds the id already removed.
        /// </summary>
        void RemoveFromUsedInLists(string ntpId)
        {
            foreach(GetOrgProgramsResponseNTe nte in Data.NTe)
            {
                nte.UsedInNTp.Remove(ntpId);
            }
            foreach (GetOrgProgramsResponseNTe nte in Data.NTePreset)
            {
                nte.UsedInNTp.Remove(ntpId);
            }

            foreach (KeyValuePair<string, GetOrgProgramsResponseNTe> nte in OrgNTe)
            {
                nte.Value.UsedInNTp.Remove(ntpId);
            }

            foreach (GetOrgProgramsResponseEAD ead in Data.EAD)
            {
                ead.UsedInNTp.Remove(ntpId);
            }

            foreach (KeyValuePair<string, GetOrgProgramsResponseEAD> ead in OrgEADs)
            {
                ead.Value.UsedInNTp.Remove(ntpId);
            }
        }

        public void RestoreProgram(GetOrgProgramsResponseNTP program)
        {
            PopupConfirm.ShowPopup("Are you sure you want to restore " + program.sTitle + "?", WarningColor.Yellow, "Yes", "No", false, false, null, true);
            PopupConfirm.OnContinue.RemoveAllListeners();
            PopupConfirm.OnContinue.AddListener(() =>
            {
                // On success the server returns the ids of the sessions and questionnaires the
                // program uses, which AddToInUse marks as active and used again.
                StartCoroutine(Singleton<DataEditManager>.Instance.RestoreProgram(program.Instance, (success, data, message) =>
                {
                    if (success)
                    {
                        NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Program has been restored.", 8f);
                        AddToInUse(program.Instance, data.NTe, data.EAD);
                        for (int i = 0; i < Data.NTp.Length; i++)
                        {
                            if (Data.NTp[i].Instance == program.Instance)
                            {
                                Data.NTp[i].bDeleted = false;
                                break;
                            }
                        }
                        RefreshProgramList();
                        // Adds the program back to the organization's program list with only its
                        // instance, title and category.
                        Singleton<DataManager>.Instance.OrganizationInfo.AddOrEditProgram(new OrgInfoProgram()
                        {
                            Instance = program.Instance,
                            sTitle = program.sTitle,
                            Category = program.Category
                        });
                    }
                    else
                    {
                        NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8f);
                    }
                }));
            });
        }

        /// <summary>
        /// For each session id, AddToInUse looks in Data.NTe, Data.NTePreset and OrgNTe; for each
        /// questionnaire id, in Data.EAD and OrgEADs. It clears the deleted flag ("0" for sessions,
        /// false for questionnaires) and adds programId unless it is already there. Ids found
        /// nowhere are skipped, so empty or stale ids do no harm.
        /// </summary>
        void AddToInUse(string programId, string[] NTes, string[] EADs)
        {
            foreach (string nteId in NTes)
            {
                GetOrgProgramsResponseNTe nte = Data.NTe.FirstOrDefault(e => { return e.Instance == nteId; });
                if (nte != null)
                {
                    nte.bDeleted = "0";
                    if (!nte.UsedInNTp.Contains(programId))
                    {
                        nte.UsedInNTp.Add(programId);
                    }
                }
                GetOrgProgramsResponseNTe ntePreset = Data.NTePreset.FirstOrDefault(e => { return e.Instance == nteId; });
                if (ntePreset != null)
                {
                    ntePreset.bDeleted = "0";
                    if (!ntePreset.UsedInNTp.Contains(programId))
                    {
                        ntePreset.UsedInNTp.Add(programId);
                    }
                }

                if (OrgNTe.ContainsKey(nteId))
                {
                    OrgNTe[nteId].bDeleted = "0";
                    if (!OrgNTe[nteId].UsedInNTp.Contains(programId))
                    {
                        OrgNTe[nteId].UsedInNTp.Add(programId);
                    }
                }
            }

            foreach (string eadId in EADs)
            {
                GetOrgProgramsResponseEAD ead = Data.EAD.FirstOrDefault(e => { return e.Instance == eadId; });
                if (ead != null)
                {
                    ead.bDeleted = false;
                    if (!ead.UsedInNTp.Contains(programId))
                    {
                        ead.UsedInNTp.Add(programId);
                    }
                }

                if (OrgEADs.ContainsKey(eadId))
                {
                    OrgEADs[eadId].bDeleted = false;
                    if (!OrgEADs[eadId].UsedInNTp.Contains(programId))
                    {
                        OrgEADs[eadId].UsedInNTp.Add(programId);
                    }
                }
            }
        }

        /// <summary>
        /// The programs among the given instances, keyed by title; programs sharing a title get a
        /// numbered suffix after the first, e.g. "Plan" and "Plan (2)".
        /// </summary>
        public Dictionary<string, GetOrgProgramsResponseNTP> ProgramsByTitle(List<string> instances)
        {
            // GroupBy keeps groups in order of first appearance and entries in Data.NTp order. The
            // earliest program with a given title therefore keeps the bare title, and later ones
            // are numbered from (2).
            return Data.NTp.Where(p => instances.Contains(p.Instance)).GroupBy(p => p.sTitle)
                .SelectMany(g => g.Select((p, i) => new { Key = i == 0 ? g.Key : $"{g.Key} ({i + 1})", Program = p }))
                .ToDictionary(e => e.Key, e => e.Program);
        }

        public void ShowPreviewProgram(GetOrgProgramsResponseNTP program)
        {
            // A null program does nothing: the page is not switched and no buttons are rebound.
            if (program == null)
            {
                return;
            }

            FillPreviewPage(program);

            if (Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedAdmin)
            {
                // Default programs cannot be edited from the preview. For custom programs the
                // button is rebound on every preview, so it opens the edit popup for the program
                // now shown.
                PreviewProgramButtonEdit.onClick.RemoveAllListeners();
                if (program.IsDefault)
                {
                    PreviewProgramButtonEdit.gameObject.SetActive(false);
                }
                else
                {
                    PreviewProgramButtonEdit.gameObject.SetActive(true);
                    PreviewProgramButtonEdit.onClick.AddListener(() =>
                    {
                        ShowEditProgramPopup(program);
                    });
                }

                // The preview opens the popup with true. Its callback writes the result both to
                // the shared field and to the program object, so previewing the same program again
                // starts from the new value.
                _programExcludedAdmins = program.ExcludedAdmins;
                ProgramPreviewProgramVisibility.onClick.RemoveAllListeners();
                ProgramPreviewProgramVisibility.onClick.AddListener(() =>
                {
                    PopupTrainerProgramVisibility.ShowPopup(program.Instance, Data.Admins, _programExcludedAdmins, true, (string excludedAdmins) =>
                    {
                        _programExcludedAdmins = excludedAdmins;
                        program.ExcludedAdmins = excludedAdmins;
                    });
                });
            }
            
            SetProgramTab(ProgramsTabs.PreviewProgram);
        }

        public void FillPreviewPage(GetOrgProgramsResponseNTP program)
        {
            // The fade runs as a coroutine on DataManager while the texts below are filled in the
            // same call.
            Singleton<DataManager>.Instance.RunCoroutine(FadePreviewPage());

            PreviewProgramTitle.text = program.sTitle;
            // An empty or whitespace-only purpose is shown as "Other", the same label as the
            // free-text option in the purpose grid.
            PreviewProgramPurpose.text = !string.IsNullOrWhiteSpace(program.Purpose) ? program.Purpose : "Other";
            // Without a description, one is built from the phase count: 1 gives "Program with 1
            // phase." and 3 gives "Program with 3 phases."
            if (string.IsNullOrWhiteSpace(program.sLDesc))
            {
                if(program.NTPPh.Length == 1)
                {
                    PreviewProgramDescription.text = "Program with 1 phase.";
                }
                else
                {
                    PreviewProgramDescription.text = "Program with " + program.NTPPh.Length + " phases.";
                }
            }
            else
            {
                PreviewProgramDescription.text = program.sLDesc;
            }
            string createdBy = "";
            // Default programs show "SyleRio" with no date. Others show the admin name, or
            // "Unknown" if it is blank, then " on " and CreatedOn passed to ToDateStringPretty
            // with the "MMM dd, yyyy" pattern.
            if (program.IsDefault)
            {
                createdBy += "SyleRio";
            }
            else
            {
                createdBy += !string.IsNullOrWhiteSpace(program.AdminName) ? program.AdminName : "Unknown";
                createdBy += " on " + program.CreatedOn.ToDateStringPretty("MMM dd, yyyy");
            }
            PreviewProgramCreatedBy.text = createdBy;

            // Computed from OrgNTPPh before the preview phase manager is initialized, so it is
            // ready when the phases are drawn.
            PreviewQuestionnaireType = GetPreviewQuestionnaireType(program);
            PreviewPhaseManager.Init(this, program, true);
        }

        IEnumerator FadePreviewPage()
        {
            // The page is made invisible, then one frame passes so the freshly filled content has
            // been laid out before its height is copied into the layout element.
            PreviewCanvasGroup.alpha = 0f;
            yield return null;
            LeftContentLayoutElement.preferredHeight = LeftContentRectTransform.sizeDelta.y;

            float elapsedTime = 0f;
            // A linear ramp on elapsed time. With 0.1 seconds and 0.02-second frames, alpha steps
            // through about 0, 0.2, 0.4, 0.6 and 0.8.
            while (elapsedTime < PreviewFadeDuration)
            {
                PreviewCanvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsedTime / PreviewFadeDuration);
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            // The last step inside the loop is below 1, so full opacity is set explicitly when the
            // loop ends.
            PreviewCanvasGroup.alpha = 1f;
        }

        void RefreshSessionQuestionnaireLists()
        {
            // Session
            ProgramDefaultSessionList.ClearAllChildren(0);
            ProgramCustomSessionList.ClearAllChildren(1);
            // Separate counters give each pill its position within its own list, default or
            // custom, rather than a position across both.
            int countDefault = 0;
            int countCustom = 0;
            foreach (KeyValuePair<string, GetOrgProgramsResponseNTe> nte in OrgNTe)
            {
                // Check to make sure that the instance hasn't been deleted and it isn't a hidden instance
                if (nte.Value.bDeleted != "1" && !nte.Value.IsHiddenInBuilder)
                {
                    // Only custom session pills get an edit handler (ClickEditExercise); default
                    // ones get null.
                    Pill pillClass = Instantiate(SessionPillPrefab).GetComponent<Pill>();
                    if (nte.Value.IsDefault)
                    {
                        pillClass.transform.SetParent(ProgramDefaultSessionList, false);
                        pillClass.Init(PillType.Default, PillDataType.Exercise, countDefault++, nte.Value, DefaultSessionColor, null);
                    }
                    else
                    {
                        pillClass.transform.SetParent(ProgramCustomSessionList, false);
                        pillClass.Init(PillType.Custom, PillDataType.Exercise, countCustom++, nte.Value, CustomSessionColor, ClickEditExercise);
                    }
                }
            }

            // Questionnaire
            ProgramDefaultQuestionnaireList.ClearAllChildren(0);
            ProgramCustomQuestionnaireList.ClearAllChildren(1);
            countDefault = 0;
            countCustom = 0;
            foreach (KeyValuePair<string, GetOrgProgramsResponseEAD> ead in OrgEADs)
            {
                // Check to make sure that the instance hasn't been deleted
                if (!ead.Value.bDeleted)
                {
                    Pill pillClass = Instantiate(QuestionnairePillPrefab).GetComponent<Pill>();
                    if (ead.Value.IsDefault)
                    {
                        pillClass.transform.SetParent(ProgramDefaultQuestionnaireList, false);
                        pillClass.Init(PillType.Default, PillDataType.Questionnaire, countDefault++, ead.Value, DefaultQuestionnaireColor, null);
                    }
                    else
                    {
                        // The cast gives the conditional a single delegate type. Custom
                        // questionnaires can be opened for editing only when the questionnaire
                        // builder is enabled.
                        Action<string, int> onClick = IsEnableQuestionnaireBuilder ? ClickEditEAD : (Action<string, int>)null;
                        pillClass.transform.SetParent(ProgramCustomQuestionnaireList, false);
                        pillClass.Init(PillType.Custom, PillDataType.Questionnaire, countCustom++, ead.Value, CustomQuestionnaireColor, onClick);
                    }
                }
            }
            // The create-questionnaire control follows the same permission as editing custom
            // questionnaires.
            CreateQuestionnaire.SetActive(IsEnableQuestionnaireBuilder);
        }

        void RefreshPurposeList()
        {
            // Each purpose becomes a grid item. "Other" is appended last with an empty Instance
            // and a text field; SaveProgram and HideProgramCreation recognize it by that empty
            // Instance.
            List<CheckboxesGrid.Item> items = Data.Purposes.Select(e => new CheckboxesGrid.Item() { Instance = e.Instance, Title = e.Title, Description = e.Desc }).ToList();
            items.Insert(items.Count, new CheckboxesGrid.Item() { Instance = "", Title = "Other", Description = "", HasInputField = true });
            PurposesGrid.SetItems(items.ToArray());
        }

        void ClickCreateNewSessionType()
        {
            // The wizard and selection tabs are hidden while the session editor is open. The close
            // callback, whose argument is ignored, shows them again.
            CreateProgramWrapper.SetActive(false);
            SelectionPageTabs.gameObject.SetActive(false);
            SessionCreate.Show(this, null, true, (_) =>
            {
                CreateProgramWrapper.SetActive(true);
                SelectionPageTabs.gameObject.SetActive(true);
            });
        }

        void ClickEditExercise(string sessionId, int idx = 0)
        {
            // Ids missing from OrgNTe are ignored, and the wizard stays visible.
            if (OrgNTe.ContainsKey(sessionId))
            {
                GetOrgProgramsResponseNTe nte = OrgNTe[sessionId];
                CreateProgramWrapper.SetActive(false);
                SelectionPageTabs.gameObject.SetActive(false);
                SessionCreate.Show(this, nte, true, (_) =>
                {
                    CreateProgramWrapper.SetActive(true);
                    SelectionPageTabs.gameObject.SetActive(true);
                });
            }
        }

        void ClickCreateNewEAD()
        {
            // Only the wizard is hidden here; the selection tabs stay as they are, and the
            // callback re-shows the wizard when the builder closes.
            CreateProgramWrapper.SetActive(false);
            EADBuilder.gameObject.SetActive(true);
            EADBuilder.Init(this, null, true, () =>
            {
                CreateProgramWrapper.SetActive(true);
            });
        }

        void ClickEditEAD(string eadId, int idx = 0)
        {
            CreateProgramWrapper.SetActive(false);
            EADBuilder.gameObject.SetActive(true);
            // The id must be a key of OrgEADs; the indexer throws KeyNotFoundException otherwise.
            EADBuilder.Init(this, OrgEADs[eadId], true, () =>
            {
                CreateProgramWrapper.SetActive(true);
            });
        }

        /// <summary>
        /// Rebuilds OrgNTe from the server's new session list, with organization entries first and
        /// presets added only where no key clashes. When instance is given and phase data exists,
        /// every session option slot holding that id is patched: set to null when isKeepInstance is
        /// false, or pointed at the fresh object when it is true, so open phases show the saved
        /// edits.
        /// </summary>
        public void OnSaveNTe(GetOrgProgramsResponseNTe[] NTes, string instance, bool isKeepInstance, bool isRefreshSessionRender)
        {
            Data.NTe = NTes;
            OrgNTe = new Dictionary<string, GetOrgProgramsResponseNTe>();
            for (int i = 0; i < Data.NTe.Length; i++)
            {
                OrgNTe.Add(Data.NTe[i].Instance, Data.NTe[i]);
            }
            for (int i = 0; i < Data.NTePreset.Length; i++)
            {
                if (!OrgNTe.ContainsKey(Data.NTePreset[i].Instance))
                {
                    OrgNTe.Add(Data.NTePreset[i].Instance, Data.NTePreset[i]);
                }
            }

            if(!string.IsNullOrWhiteSpace(instance) && PhaseManager.Data != null)
            {
                foreach (KeyValuePair<int, NTPPh> ntpPh in PhaseManager.Data.PhaseDict)
                {
                    foreach (KeyValuePair<int, NTPPhSG> phSG in ntpPh.Value.SessionGroupDict)
                    {
                        for (int i = 0; i < phSG.Value.Options.Length; i++)
                        {
                            if (phSG.Value.Options[i] != null && phSG.Value.Options[i].Instance == instance)
                            {
                                if (!isKeepInstance)
                                {
                                    phSG.Value.Options[i] = null;
                                }
                                else if (OrgNTe.ContainsKey(instance))
                                {
                                    phSG.Value.Options[i] = OrgNTe[instance];
                                }
                            }
                        }
                    }
                }

                // The phase view is redrawn only when an instance was patched and the caller asked
                // for it; the side lists below are rebuilt in every case.
                if (isRefreshSessionRender)
                {
                    ProgramPhaseManager.RefreshSessionRender();
                }
            }

            RefreshSessionQuestionnaireLists();
        }

        /// <summary>
        /// Rebuilds OrgEADs the same way OnSaveNTe rebuilds OrgNTe, and redraws the side lists
        /// whatever the instance is.
        /// </summary>
        public void OnSaveEAD(GetOrgProgramsResponseEAD[] eads, string instance, bool isKeepInstance, bool isRefreshSessionRender)
        {
            Data.EAD = eads;
            OrgEADs = new Dictionary<string, GetOrgProgramsResponseEAD>();
            for (int i = 0; i < Data.EAD.Length; i++)
            {
                OrgEADs.Add(Data.EAD[i].Instance, Data.EAD[i]);
            }
            for (int i = 0; i < Data.EADPreset.Length; i++)
            {
                if (!OrgEADs.ContainsKey(Data.EADPreset[i].Instance))
                {
                    OrgEADs.Add(Data.EADPreset[i].Instance, Data.EADPreset[i]);
                }
            }
            // Only the session groups that used this instance are touched: when isKeepInstance is
            // false (the questionnaire was deleted) their pre or post questionnaire is cleared, when
            // it is true they keep the id, which now names the saved questionnaire.
            if (!string.IsNullOrWhiteSpace(instance) && PhaseManager.Data != null)
            {
                foreach (KeyValuePair<int, NTPPh> ntpPh in PhaseManager.Data.PhaseDict)
                {
                    foreach (KeyValuePair<int, NTPPhSG> phSG in ntpPh.Value.SessionGroupDict)
                    {
                        if (!isKeepInstance && phSG.Value.sEADIdPre == instance)
                        {
                            phSG.Value.sEADIdPre = "";
                        }
                        if (!isKeepInstance && phSG.Value.sEADIdPost == instance)
                        {
                            phSG.Value.sEADIdPost = "";
                        }
                    }
                }

                if (isRefreshSessionRender)
                {
                    ProgramPhaseManager.RefreshSessionRender();
                }
            }

            RefreshSessionQuestionnaireLists();
        }

        /// <summary>
        /// Leaves the phase preview by returning to the wizard, with its state as it was.
        /// </summary>
        public void HidePhasePreview()
        {
            SetProgramTab(ProgramsTabs.CreateProgram);
        }

        /// <summary>
        /// With cancelPopup false, as after a successful save, the method goes straight to the
        /// list. First() expects at least one selected purpose and throws on an empty selection.
        /// </summary>
        public void HideProgramCreation(bool cancelPopup = true)
        {
            string nameStr = ProgramName.text;
            string descriptionStr = ProgramDescription.text;
            string categoryStr = GetCategoryString(CategoryDropdown.value);
            string purpose = PurposesGrid.GetSelectedItems().First().Instance;
            // "Other" has no Instance: its typed text is the purpose, as SaveProgram stores it.
            if (string.IsNullOrWhiteSpace(purpose))
            {
                purpose = PurposesGrid.GetOtherFieldValue();
            }

            if (cancelPopup)
            {
                // A new program asks for confirmation only if a name or description was typed. An
                // edited one asks if the name, description, category or purpose differs from the
                // original.
                bool confirmationNeeded = false;
                if (_editProgram == null)
                {
                    if (nameStr.Length > 0 || descriptionStr.Length > 0)
                    {
                        confirmationNeeded = true;
                    }
                }
                else if (nameStr != _editProgram.sTitle || descriptionStr != _editProgram.sLDesc || categoryStr != _editProgram.Category || ((!string.IsNullOrWhiteSpace(purpose) || _editProgram.Purpose != null) && purpose != _editProgram.Purpose))
                {
                    confirmationNeeded = true;
                }


                if (confirmationNeeded)
                {
                    // Continue discards the changes and returns to the list; No closes the popup
                    // and leaves the wizard open.
                    PopupConfirm.ShowPopup("Changes you made so far will not be saved. Are you sure you want to cancel?", WarningColor.Yellow, "Continue", "No", false, false, null, true);
                    PopupConfirm.OnContinue.RemoveAllListeners();
                    PopupConfirm.OnContinue.AddListener(() =>
                    {
                        SetProgramTab(ProgramsTabs.ProgramList);
                    });
                    return;
                }
            }
            SetProgramTab(ProgramsTabs.ProgramList);
        }

        public void ValidateProgramName()
        {
            // No original name is passed here, so any title already in _orgNTpNames is reported as
            // taken.
            if (IsValidProgramName(ProgramName.text))
            {
                ProgramWizard.NextTab();
            }
        }

        public void ValidatePurposesList()
        {
            // The wizard advances only if at least one purpose item is selected.
            if (PurposesGrid.GetSelectedItems().Length == 0)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Please select the program's purpose", 8f);
            }
            else
            {
                ProgramWizard.NextTab();
            }
        }

        public void ValidateProgramNameAndPurpose()
        {
            // The original title is passed when editing, so keeping the program's own name is not
            // reported as a duplicate.
            if (IsValidProgramName(ProgramName.text, _editProgram != null ? _editProgram.sTitle : ""))
            {
                if (PurposesGrid.GetSelectedItems().Length == 0)
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "Please select the program's purpose", 8f);
                }
                else
                {
                    ProgramWizard.NextTab();
                    // The first time this step is passed, a one-time "program creation phase"
                    // load-page event is sent.
                    if(!_isManagePhasePageLoaded)
                    {
                        _isManagePhasePageLoaded = true;

                        EventSequence sequence = new EventSequence(SequenceTrigger.LoadPage);
                        sequence.Parameters = new Dictionary<string, object>()
                        {
                            { "name", "program creation phase" }
                        };
                        EventSequenceManager.TriggerEvent(sequence);
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in order: blank, forbidden characters, length, duplicate. The first failure
        /// shows its notification and returns false.
        /// </summary>
        public bool IsValidProgramName(string name, string originalName = "")
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter the program's name", 8f);
                return false;
            }
            // Allowed characters are word characters, hyphen, whitespace and ! ' @ # $ % ^ & * ( )
            // _ +. For example "Plan (Copy)" passes, while "Plan/2" fails on the slash.
            bool isfInvalid = Regex.Match(name, @"^[\w\-\s!'@#$%^&*()_+]+$", RegexOptions.IgnoreCase).Success == false;
            if (isfInvalid)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "The name contains forbidden symbol", 8f);
                return false;
            }
            // Length is counted on the raw input, so surrounding spaces count towards the
            // 60-character limit.
            if (name.Length > 60)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "The name must contain a maximum of 60 characters", 8f);
                return false;
            }
            // The comparison uses trimmed, lower-cased text, so "PLAN " clashes with an existing
            // "plan" unless it equals the original name in that form.
            if (name.Trim().ToLower() != originalName.Trim().ToLower() && _orgNTpNames.Contains(name.Trim().ToLower()))
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "The name '" + name + "' is already being used by another program.", 8f);
                return false;
            }
            return true;
        }

        public void SaveProgram()
        {
            string nameStr = ProgramName.text;
            string descriptionStr = ProgramDescription.text;
            string categoryStr = GetCategoryString(CategoryDropdown.value);
            // An empty Instance means the "Other" item is selected, and its typed text is sent as
            // the purpose.
            string purposeStr = PurposesGrid.GetSelectedItems().First().Instance;
            if (string.IsNullOrWhiteSpace(purposeStr))
            {
                purposeStr = PurposesGrid.GetOtherFieldValue();
            }

            // Phases and session groups are copied from the editor's dictionaries into the lists
            // that get serialized. Entries under negative keys in PhaseDict or SessionGroupDict
            // are left out.
            PhaseManager.Data.Phases = new List<NTPPh>();
            foreach (KeyValuePair<int, NTPPh> phaseData in PhaseManager.Data.PhaseDict)
            {
                if (phaseData.Key >= 0)
                {
                    NTPPh phase = phaseData.Value;
                    phase.SessionGroups = new List<NTPPhSG>();
                    foreach (KeyValuePair<int, NTPPhSG> phSGData in phase.SessionGroupDict)
                    {
                        if (phSGData.Key >= 0)
                        {
                            phase.SessionGroups.Add(phSGData.Value);
                        }
                    }
                    PhaseManager.Data.Phases.Add(phase);
                }
            }
            // The whole phase structure is sent as one JSON string. If no phase is left, the
            // method returns before any request or button change.
            string ntpPhasesStr = JsonUtility.ToJson(PhaseManager.Data);

            if (PhaseManager.Data.Phases.Count == 0)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter at least one phase for this program", 8f);
                return;
            }
            ProgramSaveButton.interactable = false;
            ProgramCloseButton.interactable = false;
            ProgramLoader.SetActive(true);
            // The edited program's Instance is sent when editing; an empty string is sent when
            // creating or duplicating.
            StartCoroutine(Singleton<DataEditManager>.Instance.ProgramsNTp(new OrgProgramsNTp() { name = nameStr, description = descriptionStr, purpose = purposeStr, category = categoryStr, excludedAdmins = _programExcludedAdmins, NTPPh = ntpPhasesStr }, _editProgram != null ? _editProgram.Instance : "", (success, data, error) =>
            {
                // The buttons and loader are restored before the result is checked, so a failed
                // save leaves the wizard usable.
                ProgramSaveButton.interactable = true;
                ProgramCloseButton.interactable = true;
                ProgramLoader.SetActive(false);
                if (success)
                {
                    // The program and phase arrays are replaced with the server's. The new title
                    // is added to the name list so it counts as taken.
                    Data.NTp = data.Data.NTp;
                    Data.NTPPh = data.Data.NTPPh;
                    _orgNTpNames.Add(nameStr.Trim().ToLower());
                    List<string> NTes = new List<string>();
                    List<string> EADs = new List<string>();
                    OrgNTPPh = new Dictionary<string, GetOrgProgramsResponseNTPPh>();
                    for (int i = 0; i < Data.NTPPh.Length; i++)
                    {
                        OrgNTPPh.Add(Data.NTPPh[i].Instance, Data.NTPPh[i]);
                        // Collects the distinct session ids (Option1 to Option3) and questionnaire
                        // ids (pre and post) across every phase in the response, for AddToInUse.
                        for (int j = 0; j < Data.NTPPh[i].SessionGroups.Length; j++)
                        {
                            if (!NTes.Contains(Data.NTPPh[i].SessionGroups[j].Option1))
                            {
                                NTes.Add(Data.NTPPh[i].SessionGroups[j].Option1);
                            }
                            if (!NTes.Contains(Data.NTPPh[i].SessionGroups[j].Option2))
                            {
                                NTes.Add(Data.NTPPh[i].SessionGroups[j].Option2);
                            }
                            if (!NTes.Contains(Data.NTPPh[i].SessionGroups[j].Option3))
                            {
                                NTes.Add(Data.NTPPh[i].SessionGroups[j].Option3);
                            }
                            if (!EADs.Contains(Data.NTPPh[i].SessionGroups[j].sEADIdPre))
                            {
                                EADs.Add(Data.NTPPh[i].SessionGroups[j].sEADIdPre);
                            }
                            if (!EADs.Contains(Data.NTPPh[i].SessionGroups[j].sEADIdPost))
                            {
                                EADs.Add(Data.NTPPh[i].SessionGroups[j].sEADIdPost);
                            }
                        }
                    }
                    // Presets are merged back with the usual rule: added only when no returned
                    // phase has the same Instance.
                    for (int i = 0; i < Data.NTPPhPreset.Length; i++)
                    {
                        if (!OrgNTPPh.ContainsKey(Data.NTPPhPreset[i].Instance))
                        {
                            OrgNTPPh.Add(Data.NTPPhPreset[i].Instance, Data.NTPPhPreset[i]);
                        }
                    }
                    // Marks every collected session and questionnaire as used by the program id
                    // the server returned.
                    AddToInUse(data.Data.NewNTpInstance, NTes.ToArray(), EADs.ToArray());

                    RefreshProgramList();
                    // Returns to the list without the unsaved-changes check, since everything was
                    // just saved.
                    HideProgramCreation(false);
                    // The organization's program list is rebuilt from scratch using only programs
                    // that are not archived.
                    Singleton<DataManager>.Instance.OrganizationInfo.OrgPrograms = new List<OrgInfoProgram>();
                    for (int i = 0; i < Data.NTp.Length; i++)
                    {
                        if (!Data.NTp[i].bDeleted)
                        {
                            Singleton<DataManager>.Instance.OrganizationInfo.AddOrEditProgram(new OrgInfoProgram()
                            {
                                Instance = Data.NTp[i].Instance,
                                sTitle = Data.NTp[i].sTitle,
                                Category = Data.NTp[i].Category
                            });
                        }
                    }
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, error, 8f);
                }
            }));
        }

        void SetProgramTab(ProgramsTabs tabs)
        {
            // Exactly one of the three wrappers is active. Enum values other than these three hide
            // all of them.
            SelectionPage.SetActive(tabs == ProgramsTabs.ProgramList);
            CreateProgramWrapper.SetActive(tabs == ProgramsTabs.CreateProgram);
            PreviewProgramWrapper.SetActive(tabs == ProgramsTabs.PreviewProgram);

            // The first time the wizard opens, a one-time "program creation" load-page event is
            // sent.
            if (tabs == ProgramsTabs.CreateProgram && !_isCreateProgramPageLoaded)
            {
                _isCreateProgramPageLoaded = true;

                EventSequence sequence = new EventSequence(SequenceTrigger.LoadPage);
                sequence.Parameters = new Dictionary<string, object>()
                {
                    { "name", "program creation" }
                };
                EventSequenceManager.TriggerEvent(sequence);
            }
        }

        int GetCategoryIndex(string category)
        {
            switch (category)
            {
                case "core":
                    return 0;
                case "baseline":
                    return 1;
                default:
                    return 2;
            }
        }

        string GetCategoryString(int index)
        {
            // The reverse of GetCategoryIndex: 0 gives "core", 1 gives "baseline", and any other
            // index gives "", so "core" and "baseline" round-trip.
            switch (index)
            {
                case 0:
                    return "core";
                case 1:
                    return "baseline";
                default:
                    return "";
            }
        }

        PreviewQuestionnaireType GetPreviewQuestionnaireType(GetOrgProgramsResponseNTP program)
        {
            // Scans the session groups of each of the program's phases for pre and post
            // questionnaire ids; phase ids missing from OrgNTPPh are skipped.
            bool isPreQuestionnaire = false;
            bool isPostQuestionnaire = false;
            for (int i = 0; i < program.NTPPh.Length; i++)
            {
                if (OrgNTPPh.ContainsKey(program.NTPPh[i]))
                {
                    foreach (GetOrgProgramsResponseNTPPhGroups sg in OrgNTPPh[program.NTPPh[i]].SessionGroups)
                    {
                        if (!isPreQuestionnaire && !string.IsNullOrWhiteSpace(sg.sEADIdPre))
                        {
                            isPreQuestionnaire = true;
                        }
                        if (!isPostQuestionnaire && !string.IsNullOrWhiteSpace(sg.sEADIdPost))
                        {
                            isPostQuestionnaire = true;
                        }

                        // The break leaves only the current phase's group loop; later phases are
                        // still looked up, though the flags can no longer change.
                        if (isPreQuestionnaire && isPostQuestionnaire) { break; }
                    }
                }
            }

            // For example, one group with only a pre questionnaire and another with only a post
            // one gives Both; a single kind anywhere gives Single; none gives None.
            if (isPreQuestionnaire && isPostQuestionnaire)
            {
                return PreviewQuestionnaireType.Both;
            }
            else if (isPreQuestionnaire || isPostQuestionnaire)
            {
                return PreviewQuestionnaireType.Single;
            }
            else
            {
                return PreviewQuestionnaireType.None;
            }
        }

        /// <summary>
        /// Only ProgramList, CreateProgram and PreviewProgram have a wrapper in SetProgramTab.
        /// </summary>
        enum ProgramsTabs
        {
            ProgramList = 0,
            CreateProgram = 1,
            CreatePhase = 2,
            PreviewPhase = 3,
            EditPhase = 4,
            PreviewProgram = 5,
        }
    }
}
