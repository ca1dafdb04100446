using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Base class that any user statistics page will inherit from <br/>
/// Holds and updates the users widget from StatsUsersToggle
/// </summary>
public class StatsGraph : MonoBehaviour
{
    public StatsFilters Filters;
    public StatsUsers   UserFilters;

    public GameObject LoadingObject;

    public  Transform           UsersListContainer;
    public  Transform           DropdownSortUsersWrapper;
    public  TextMeshProUGUI     UsersTitle;
    public  TextMeshProUGUI     UsersSubtitle;
    public  TextMeshProUGUI     OrgDataTitle;
    public  Button              DownloadButton;
    public  GameObject          DownloadLoader;
    public  AudioSource         ClickUserAudio;
    public  Color               SelectedUserColor;
    private Color               usersSubtitleColor;

    protected DataManager dataManager => Singleton<DataManager>.Instance;
    /// <summary>
    /// Names of the users in the order they are shown; subclasses read the names and how many there
    /// are.
    /// </summary>
    protected string[]         userInstances;
    /// <summary>
    /// Visibility of each user, indexed the same as RenderedUsers; it is rebuilt on every render.
    /// </summary>
    protected bool[] toggledUsers;
    public    SelectedUser[] RenderedUsers;
    /// <summary>
    /// Index into RenderedUsers of the highlighted user, or -1 when none is highlighted.
    /// </summary>
    protected int       selectedUser = -1;
    
    private string currentSelectedUserSort = "HIGH TO LOW";
    
    
    protected void Init()
    {
        this.LoadingObject.SetActive(false);
        // All checkbox
        this.UsersTitle.transform.parent.GetChild(0).GetComponent<Toggle>()
            .onValueChanged.AddListener(this.ToggleAllUsers);
        // Average checkbox
        this.UsersSubtitle.transform.GetChild(0).GetComponent<Toggle>()
            .onValueChanged.AddListener(ToggleAverage);
        // Kept so that ToggleAverage can put the scene's subtitle color back.
        this.usersSubtitleColor = this.UsersSubtitle.color;
        
        // Child 0 of the list is the row template; real rows start at child 1.
        this.UsersListContainer.GetChild(0).gameObject.SetActive(false);

        Filters.OnApplyFilters.AddListener(() => this.FetchData());
        UserFilters.OnApplyFilters.AddListener(() => FetchData());

        // For non super admins, the title shows the single group's name or a general label.
        if (!dataManager.IsSuperAdmin())
        {
            // If don't have org page, set the group name as the only org group 
            if (dataManager.OrganizationInfo.OrgGroups.Length == 1)
                this.OrgDataTitle.text = dataManager.OrganizationInfo.OrgGroups[0].GroupName;
            else
                this.OrgDataTitle.text = "My Groups Data";
        }

        if (Singleton<DataManager>.Instance.UseConfigType == DataManager.ConfigType.Offline)
        {
            this.DownloadButton.gameObject.SetActive(false);
        }
        
        // Sort by Name
        Button[] sortButtons = DropdownSortUsersWrapper.GetComponentsInChildren<Button>();
        // Index 0 is not wired; buttons 1 to 4 must stay in this order in the scene.
        sortButtons[1].onClick.AddListener(() => OnUserOrderChanged("HIGH TO LOW"));
        sortButtons[2].onClick.AddListener(() => OnUserOrderChanged("LOW TO HIGH"));
        sortButtons[3].onClick.AddListener(() => OnUserOrderChanged("A TO Z"));
        sortButtons[4].onClick.AddListener(() => OnUserOrderChanged("Z TO A"));
    }

    #region children methods
    /// <summary>
    /// Children Override this method to fetch their data <br/>
    /// Child should look like the following:<br/>
    /// <code>
    /// public override void FetchData(bool useFakeData = false)
    /// {
    ///     if(this.LoadingObject.activeSelf == false)
    ///         this.LoadingObject.SetActive(true);
    /// 
    ///         // Load data
    ///         
    ///         // Display Results
    ///         this.RenderSelectedUsers(selectedUsersReturned);
    /// }
    /// </code>
    /// </summary>
    public virtual void FetchData(bool useFakeData = false)
    {
    }
#endregion
    
#region User Selection Render
    
    public void ToggleAllUsers(bool value)
    {
        this.UsersTitle.color = new Color(this.UsersTitle.color.r, this.UsersTitle.color.g, this.UsersTitle.color.b, value ? 0.5f : 0.25f);
        
        // Update children "Users" list
        for (int i = 1; i < this.UsersListContainer.childCount; i++)
        {
            Transform child           = this.UsersListContainer.GetChild(i);
            // Rows are used from the start, so the first inactive row ends the list.
            if (child.gameObject.activeSelf == false)
                break;

            // Update visibility toggle
            child.GetChild(0).GetComponent<Toggle>().isOn = value;
        }
    }

    /// <summary>
    /// Children Call this on their FetchData method <br/>
    /// Renders the Users checkbox under Users category from the "Graph" page <br/>
    /// Is also in charge of handling the user interactions in the toggles and text interactions
    /// </summary>
    protected virtual void RenderSelectedUsers(StatsGraph.SelectedUser[] users, string titleText = null)
    {
        // Turn on the general "ALL" for a bit
        this.UsersTitle.transform.parent.GetChild(0).GetComponent<Toggle>().isOn = true;

        // Clears the old highlight on its row before the indices are reordered; dontCallChild
        // keeps subclasses out of it.
        if (selectedUser >= 0)
        {
            OnUserClick(selectedUser, true);
            selectedUser = -1;
        }
        
        if (titleText == null)
            titleText = currentSelectedUserSort;
        
        if (titleText == "HIGH TO LOW")
        {
            // A title that matches no sort leaves the order unchanged but is still stored and
            // shown.
            users = users.OrderByDescending(e => e.CurrentBaseline).ToArray();
        }
        else if (titleText == "LOW TO HIGH")
        {
            users = users.OrderBy(e => e.CurrentBaseline).ToArray();
        }
        else if (titleText == "A TO Z")
        {
            users = users.OrderBy(e => e.FirstName).ToArray();
        }
        else if (titleText == "Z TO A")
        {
            users = users.OrderByDescending(e => e.FirstName).ToArray();
        }
            
        currentSelectedUserSort = titleText;
        DropdownSortUsersWrapper.parent.Find("TitleText").GetComponent<TextMeshProUGUI>().text = titleText;
        
        RenderedUsers = users;
        toggledUsers = new bool[users.Length];

        // Clear all users before instantiating
        for (int i = 1; i < this.UsersListContainer.childCount; i++)
        {
            this.UsersListContainer.GetChild(i).gameObject.SetActive(false);
        }

        // Fill Users Graph
        for (int i = 0; i < users.Length; i++)
        {
            // User Item object that will hold all interaction per user (toggle, instantiate graph)
            Transform userDisplay;
            
            // Use added users
            if (this.UsersListContainer.childCount - 1 > i)
            {
                userDisplay = this.UsersListContainer.GetChild(i+1);
            }
            // Add another user into the list
            else
            {
                // Rows are reused and only cloned when there are more users than rows, so rows
                // pile up but are never destroyed.
                userDisplay = GameObject.Instantiate(this.UsersListContainer.GetChild(0), this.UsersListContainer);
            }
            
            userDisplay.GetComponent<TextMeshProUGUI>().text = GetSelectedUserName(i, RenderedUsers[i].FirstName + " " + RenderedUsers[i].LastName);
            userDisplay.gameObject.SetActive(true);

            // Toggle to toggle user visibility 
            var eyeToggle = userDisplay.Find("EyeIcon").GetComponent<Toggle>();
            eyeToggle.isOn = true;
            int idx = i;    // Because passing an C# shared captured variable does not work on delegates
            // Reused rows keep their earlier listeners on the eye toggle because it is not
            // cleared. The check against toggledUsers stops repeat calls when the state has not
            // changed.
            eyeToggle.onValueChanged.AddListener((value) =>
            {
                if(toggledUsers[idx] != value)
                    OnToggleUser(value, idx);
            });
            
            var barchart = userDisplay.Find("StatsIcon").GetComponent<Button>();
            // The row's button and hover events are cleared first, so a reused row does not keep
            // handlers for an older user index.
            barchart.onClick.RemoveAllListeners();
            barchart.onClick.AddListener(() =>
            {
                Singleton<DataManager>.Instance.LoadOtherUserEnduserDashboard(RenderedUsers[idx].sVelvoLioUserId, OrgDashboardPage.Stats, OrgDashboardOrgSectionPage.Enduser, null);
            });

            HoverEvents hovers = userDisplay.GetComponent<HoverEvents>();
            hovers.PointerEnter.RemoveAllListeners();
            hovers.PointerEnter.AddListener(() => { if(toggledUsers[idx]) OnHoverUser(true, idx); });
            hovers.PointerExit.RemoveAllListeners();
            hovers.PointerExit.AddListener(() => { if(toggledUsers[idx]) OnHoverUser(false, idx); });
            hovers.PointerClick.RemoveAllListeners();
            hovers.PointerClick.AddListener(() => OnUserClick(idx));
                
            // Only set after the listener is added; the eye toggle set on above fires before, when
            // this entry is still false.
            toggledUsers[i] = true;
        }
    }

    protected virtual string GetSelectedUserName(int index, string name)
    {
        return name;
    }
    
    protected virtual void OnUserOrderChanged(string titleText)
    {
        this.RenderSelectedUsers(this.RenderedUsers, titleText);
    }
    
    /// <summary>
    /// Children override to render this change
    /// </summary>
    protected virtual void OnToggleUser(bool toggle, int userIndex)
    {
        toggledUsers[userIndex] = toggle;
        
        // Don't do anything if is the selected user
        if (userIndex == selectedUser)
            return;
        
        // Rows sit one place later than user indices because child 0 is the template.
        this.UsersListContainer.GetChild(userIndex + 1).GetComponent<TextMeshProUGUI>()
            .color = new Color(1, 1, 1, toggle ? 0.5f : 0.25f);
    }

    /// <summary>
    /// Children can override to render on top of base actions
    /// </summary>
    protected virtual void OnHoverUser(bool hover, int userIndex)
    {
    }
    
    /// <summary>
    /// Children can override to render on top of base actions. Don't forget to use <br/>
    /// <code>if(dontCallChild) return</code>
    /// </summary>
    protected virtual void OnUserClick(int userIndex, bool dontCallChild = false)
    {
        if (this.ClickUserAudio != null)
            this.ClickUserAudio.Play();

        // Clicking the highlighted user again removes the highlight; clicking another user moves
        // it.
        if (selectedUser >= 0)
        {
            this.UsersListContainer.GetChild(selectedUser + 1).GetComponent<TextMeshProUGUI>()
                .color = new Color(1, 1, 1, this.toggledUsers[selectedUser] ? 0.5f : 0.25f);

            if (selectedUser == userIndex)
            {
                selectedUser = -1;
                return;
            }
        }

        this.UsersListContainer.GetChild(userIndex + 1).GetComponent<TextMeshProUGUI>().color =
            SelectedUserColor;
        selectedUser = userIndex;
    }

    #region Users Subtitle average render

    /// <summary>
    /// Children can override to wrap around this call
    /// </summary>
    protected virtual void ToggleAverage(bool value)
    {
        this.UsersSubtitle.color = value 
            ? this.usersSubtitleColor 
            : new Color(1, 1, 1, 0.5f);
    }
#endregion

#endregion
    
#region Pie Chart
    /// <summary>
    /// Called when user clicks button to download the report.
    /// This is just a representation, children must override it to set the right PDF file and output name.
    /// </summary>
    public virtual void DownloadGraph()
    {
        // Do nothing
    }

    protected virtual void GenerateGraph(string data, string graphName)
    {
        // Posts the report data and gets the PDF bytes back. The callback saves the file, opens it
        // and turns the download button back on.
        base.StartCoroutine(APIUtils.POST_API_Call<byte[]>(
            null,
            "https://reports.example/api/report",
            data,
            null,
            (response) =>
            {
                string filename = $"VELVOLIO-{graphName}-{DateTime.Now.ToString("yyyy-MMMM-dd-HH-mm-ss")}.pdf";
                string path;
                
                if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
                    path = $"{KnownFolders.GetPath(KnownFolder.Downloads)}/{filename}";
                else
                    path = $"{Environment.GetEnvironmentVariable("HOME")}/Downloads/{filename}";
                
                // Try saving
                try
                {
                    int increment = 1;
                    while(File.Exists(path))
                    {
                        // The name grows as report.pdf, report-1.pdf, report-2.pdf, removing the
                        // last suffix before adding the next one.
                        path = $"{path.Replace("-" + (increment-1) + ".pdf", "").Replace(".pdf", "")}-{increment++}.pdf";
                    }

                    File.WriteAllBytes(path, response);
                }
                catch (Exception)
                {
                    // If saving to Downloads fails, the file goes to persistentDataPath and the
                    // same success message is still shown.
                    path = Application.persistentDataPath + "/" + filename;
                    File.WriteAllBytes(path, response);
                }

                OpenURL.OpenStatic(path);
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The report has been saved to your Downloads folder.", 8f);
                this.DownloadButton.interactable = true;
                this.DownloadLoader.SetActive(false);
            }, (request) =>
            {
                this.DownloadButton.interactable = true;
                this.DownloadLoader.SetActive(false);
            }));
    }
    #endregion

    public class SelectedUser
    {
        public string sVelvoLioUserId;
        public string FirstName;
        public string LastName;
        public float CurrentBaseline;
        public float Improvement;
    }
}
