/*
 * Runs the export dialog. ShowPopup must be called before Submit, because it stores the table
 * type, selected item instances, sort order and select-all filter that Submit forwards to
 * DataEditManager.ExportData. The questionnaire list comes from one "Admin/GetOrgEADs" request and
 * is cached for later opens. The session, questionnaire and both toggles decide which data is
 * included and whether the questionnaire panel is animated open. A successful export response
 * carries the spreadsheet as base64. It is written to the Downloads folder, or to the app's
 * persistent data folder if that write throws, and then opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PopupExportData : PopupManager
{
    public Transform ContentLeftSection;
    public PlayUIAnimation QuestionnairesPanelAnim;
    public GameObject LoaderQuestionnaire;
    public GameObject LoaderSubmit;

    public Toggle ToggleSessionOnly;
    public Toggle ToggleQuestionnaireOnly;
    public Toggle ToggleBoth;

    public TMPro.TextMeshProUGUI leftSectionTitle;
    public CalendarTimeDropdown TimeDropdown;
    public DropdownApply QuestionnaireList;

    /// <summary>
    /// Instances of the rows shown on the left side, passed unchanged to the export call.
    /// </summary>
    private List<string> itemsInstances;
    private bool areAllSelected;
    private string allSelectedFilter;
    private string tableType;
    private string sortBy;
    /// <summary>
    /// Set only by a successful fetch, so a failed fetch leaves it false and the next open requests
    /// again.
    /// </summary>
    private bool areEADsFetched; 
    /// <summary>
    /// Kept in the same order as the questionnaire list entries after its first one, which Submit
    /// relies on to map ticked rows back to instances.
    /// </summary>
    private EADListResponseData[] EADs;
 
    /// <summary>
    /// Tracks the last animated state so the panel animation plays only when the open state
    /// actually changes.
    /// </summary>
    private bool isQuestionnaireSectionOpen;
    /// <summary>
    /// Stops a second request while one is pending, since both Start and ShowPopup can call
    /// FetchEADs.
    /// </summary>
    private bool isFetchingEADs;
    public override void Start()
    {
        //add listener for toggling the questionnaire section
        ToggleSessionOnly.onValueChanged.AddListener(ShowQuestionnaireSection);
        //init to default
        ShowQuestionnaireSection(true);

        //load all questionnaires
        if (!areEADsFetched)
        {
            // The questionnaire list is kept once it arrives; a failed fetch is retried on the next
            // open. Until it arrives or fails, the questionnaire loader shown by ShowPopup stays visible.
            FetchEADs();
        }
    }

    private void FetchEADs()
    {
        if (areEADsFetched || isFetchingEADs) return;
        isFetchingEADs = true;
            Singleton<DataManager>.Instance.RunCoroutine(
            APIUtils.GET_API_Call<EADListResponse>(
                Singleton<DataManager>.Instance,
                "Admin/GetOrgEADs",
                value =>
                {
                    isFetchingEADs = false;
                    EADs = value.Data;
                     areEADsFetched=true;
                    //fill the questionnaire list
                    QuestionnaireList.FillItems(EADs.Select(e => e.Title.en).ToList());

                    LoaderQuestionnaire.SetActive(false);
                },
                req =>
                {
                    //GENERAL ERROR
                    isFetchingEADs = false;
                    // Only the loader is cleared on error, so the list stays empty until a later
                    // open fetches successfully.
                    LoaderQuestionnaire.SetActive(false);
                }
            )
        );
    }

    //true is open, false is closed
    private void ShowQuestionnaireSection(bool value = true)
    {
        // The argument is ignored and the state is read from the toggles instead. The panel is
        // open when either toggle that includes questionnaire data is on.
        bool shouldBeOpen = ToggleBoth.isOn || ToggleQuestionnaireOnly.isOn;
        if (isQuestionnaireSectionOpen != shouldBeOpen)
        {
            QuestionnairesPanelAnim.PlayExportQuestionnaireSection(shouldBeOpen);
        }
        isQuestionnaireSectionOpen = shouldBeOpen;
    }

    public virtual void ShowPopup(
        string title,
        string tableType,
        List<string> itemNames,
        List<string> itemsInstances,
        string sortBy,
        bool areAllSelected,
        string allSelectedFilter
    )
    {
        // The loader is shown on every open. It is hidden below if the questionnaires are cached,
        // or otherwise by the fetch callback.
        LoaderQuestionnaire.SetActive(true);
        // Clears any submit state left over from a previous export before the popup is shown
        // again.
        LoaderSubmit.SetActive(false);
        SubmitButton.interactable=true;

        this.itemsInstances=itemsInstances;

        //left target column
        PopulateLeftSide(itemNames);

        this.areAllSelected = areAllSelected;
        this.allSelectedFilter = allSelectedFilter;
        this.tableType = tableType;
        this.sortBy = sortBy;

        leftSectionTitle.text = title;

        // Cached path: the list is refilled from the stored questionnaires with no request.
        if(areEADsFetched && EADs!=null)
        {
            QuestionnaireList.FillItems(EADs.Select(e => e.Title.en).ToList());
            LoaderQuestionnaire.SetActive(false);
        }
        else
        {
            FetchEADs();
        }

        ShowPopup();
    }

    /// <summary>
    /// Child 0 of the container is the template, and rows are reused from child 1 onward. Every
    /// child is hidden first, then one row per item is shown, and copies of child 0 are made when
    /// the existing rows run out. Example: with a template plus 2 rows and 4 items, items 0 and 1
    /// reuse children 1 and 2, and items 2 and 3 each instantiate a new copy.
    /// </summary>
    private void PopulateLeftSide(List<string> items)
    {
        for (int i = 0; i < ContentLeftSection.childCount; i++)
        {
            ContentLeftSection.GetChild(i).gameObject.SetActive(false);
        }

        for (int i = 0; i < items.Count; i++)
        {
            GameObject item;
            // True while a reusable row exists at child i + 1.
            if (ContentLeftSection.childCount - 1 > i)
            {
                item = ContentLeftSection.GetChild(i + 1).gameObject; // plus one because first child is title
            }
            else
            {
                item = Instantiate(ContentLeftSection.GetChild(0).gameObject, ContentLeftSection);
            }

            item.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = items[i];
            item.gameObject.SetActive(true);
        }
    }

    public override void Submit()
    {
        // The date range is read once here, so later changes to the dropdown don't affect this
        // request.
        DateTime calendarFrom = TimeDropdown.calendarFrom;     
        DateTime calendarTo = TimeDropdown.calendarTo;
        LoaderSubmit.SetActive(true);

        List<string> questionnaireInstances=new List<string>();
        int c=0;
        foreach (Transform itemTransform in QuestionnaireList.Content.transform)
        {
            // Row 0 is the empty entry, so a ticked row c maps to EADs[c-1]. For example, ticking
            // row 3 adds EADs[2].Instance.
            if(c!=0) //skip empty selecton
            {
                if(itemTransform.GetComponentInChildren<Toggle>().isOn)
                {
                    questionnaireInstances.Add(EADs[c-1].Instance);
                }
            }
            c++;
        }       
        
        // The "both" toggle turns on both flags, so each include flag is true when its own toggle
        // or "both" is on.
        bool includeQuestionnaireData = ToggleQuestionnaireOnly.isOn || ToggleBoth.isOn;
        bool includeSessionData = ToggleSessionOnly.isOn || ToggleBoth.isOn;

        StartCoroutine(
            Singleton<DataEditManager>.Instance.ExportData(
                tableType, 

                itemsInstances, 

                calendarFrom,
                calendarTo, 

                includeQuestionnaireData,
                includeSessionData,
                
                questionnaireInstances,

                sortBy,
                areAllSelected,
                allSelectedFilter, 
                (response) =>
                {
                    if (response.Result == "Success") 
                    {
                        //write file
                        string fileName = $"VELVOLIO-Export-{System.DateTime.Now.ToString("MM_dd_yyyy_HH_mm_ss")}.xlsx";
                        string filePath;
                        // Windows resolves the Downloads known folder, while other platforms build
                        // the path from the HOME variable.
                        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
                        {
                            filePath = $"{ KnownFolders.GetPath(KnownFolder.Downloads)}/{fileName}";
                        }
                        else
                        {
                            filePath = $"{Environment.GetEnvironmentVariable("HOME")}/Downloads/{fileName}";
                        }
                        // If the Downloads write throws, the same bytes are written to the
                        // persistent data folder and that path is opened instead.
                        try
                        {
                            System.IO.File.WriteAllBytes(filePath, Convert.FromBase64String(response.Data));
                        }
                        catch(Exception)
                        {
                            filePath = $"{Application.persistentDataPath}/{fileName}";
                            System.IO.File.WriteAllBytes(filePath, Convert.FromBase64String(response.Data));
                        }

                        OpenURL.OpenStatic(filePath);
                        NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The exported document has been saved to your Downloads folder.");   
                    }
                    else if (response.Message != null)
                    {
                        NotificationsManager.ShowNotification(NotificationType.ERROR, response.Message);   
                    }

                    // This runs on both success and failure. It hides the spinner, and PostSubmit
                    // re-enables the buttons that SubmitFlow disabled. A failed result with no
                    // message shows no notification.
                    LoaderSubmit.SetActive(false); 
                    PostSubmit();
                }
            )
        );

    }
}
