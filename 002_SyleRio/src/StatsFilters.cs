/*
 * Keeps a stats page's filter panel and its summary labels in step with the user's choices. Each
 * toggle's label is read as lower-case text and turned into filter values: a time range, a gender
 * code, an age range and an organization group. Start wires every toggle and records the one that
 * is initially on as both the current and the applied choice. It then waits in a coroutine for
 * organization info before building the group toggles. Apply copies the current toggles into the
 * applied ones, raises OnApplyFilters and hides the panel, and hiding the panel always calls
 * ClearAllFilters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Handles all the filters changes in the Stats page <br/>
/// Takes care of the UI Updates only, don't use this to load the data
/// </summary>
public class StatsFilters : MonoBehaviour
{
    /// <summary>
    /// Summary labels written by the Render methods, each text prefixed with a bullet.
    /// </summary>
    [Header("Filter Result Display")]
    public TextMeshProUGUI TimeFilterDisplay;
    public TextMeshProUGUI NormalizedDataDisplay;
    public TextMeshProUGUI OrgDataDisplay;
    
    [Header("Normalized Data Toggles")]
    public ToggleGroup GenderToggleGroup;
    public ToggleGroup AgeToggleGroup;

    /// <summary>
    /// "a" means all genders; OnGenderToggleChange also sets "f", "m" or "o".
    /// </summary>
    public string SelectedGender = "a";
    /// <summary>
    /// 0 and 999 act as "no bound": GetNormalizedDataText treats that pair as all ages.
    /// </summary>
    public int SelectedMinAge = 0;
    public int SelectedMaxAge = 999;
    
    [Header("Org Data Filter")]
    public ToggleGroup OrgDataToggleGroup;
    
    /// <summary>
    /// Null means all groups; otherwise it is an entry of OrganizationInfo.OrgGroups.
    /// </summary>
    public OrgInfoGroup SelectedGroup;

    [Header("Time Filter")]
    public ToggleGroup TimeFilterToggleGroup;
    public TMP_InputField CalendarFromInput;
    public TMP_InputField CalendarToInput;
    /// <summary>
    /// Their date clicks reach OnDateClicked with a fixed id: 0 for the From calendar and 1 for the
    /// To calendar.
    /// </summary>
    public CalendarRange CalendarRangeFrom;
    public CalendarRange CalendarRangeTo;

    /// <summary>
    /// The exact MinValue/MaxValue pair is what RenderTimeDisplay recognizes as all time.
    /// </summary>
    public DateTime SelectedTimeMin = DateTime.MinValue;
    public DateTime SelectedTimeMax = DateTime.MaxValue;

    [Header("Events")]
    public UnityEvent OnApplyFilters = new UnityEvent();

    // States
    private Toggle CurrentToggleTimeFilter;
    /// <summary>
    /// Current toggles are the ones most recently switched on; Selected toggles are the ones in
    /// force at the last Apply (or at startup), which ClearAllFilters restores.
    /// </summary>
    private Toggle CurrentToggleAgeFilter;
    private Toggle CurrentToggleGenderFilter;
    private Toggle CurrentToggleOrgFilter;
    private Toggle SelectedToggleTimeFilter;
    private Toggle SelectedToggleAgeFilter;
    private Toggle SelectedToggleGenderFilter;
    private Toggle SelectedToggleOrgFilter;
    private DataManager dataManager;
    /// <summary>
    /// Used for the calendar inputs and for custom ranges in the time label.
    /// </summary>
    private string dateFormat = "MM/dd/yyyy";
    /// <summary>
    /// started marks that Start finished wiring; orgFilterReady marks that the group toggles exist,
    /// so OnEnable can resume a setup that was cut off.
    /// </summary>
    private bool started;
    private bool orgFilterReady;
    
    private IEnumerator Start()
    {
        dataManager = Singleton<DataManager>.Instance;
        
        // Gender Normalized Data Filter
        foreach(Transform child in GenderToggleGroup.transform)
        {
            // Assumes every child here carries a Toggle; the time and org loops skip children that
            // don't.
            Toggle childToggle = child.gameObject.GetComponent<Toggle>();
            childToggle.onValueChanged.AddListener((value) => 
            {
                // Only the toggle turning on matters; the one switched off in the same group fires
                // false and is ignored.
                if(value)
                {
                    this.OnGenderToggleChange(childToggle);
                    this.CurrentToggleGenderFilter = childToggle;
                }
            });

            // The toggle that is on at startup becomes the baseline that ClearAllFilters returns
            // to.
            if(childToggle.isOn)
            {
                this.SelectedToggleGenderFilter = childToggle;
                this.CurrentToggleGenderFilter = childToggle;
            }
        }
        
        // Age normalized data filter
        foreach(Transform child in AgeToggleGroup.transform)
        {
            Toggle childToggle = child.gameObject.GetComponent<Toggle>();
            childToggle.onValueChanged.AddListener((value) => 
            {
                if(value)
                {
                    this.OnAgeToggleChange(childToggle);
                    this.CurrentToggleAgeFilter = childToggle;
                }
            });

            if(childToggle.isOn)
            {
                this.SelectedToggleAgeFilter = childToggle;
                this.CurrentToggleAgeFilter = childToggle;
            }
        }

        // Time filter
        this.CalendarFromInput.transform.parent.gameObject.SetActive(false);
        // Custom date inputs start hidden until the custom option is picked.
        foreach(Transform child in TimeFilterToggleGroup.transform)
        {
            Toggle childToggle = child.gameObject.GetComponent<Toggle>();
            if(childToggle == null)
                continue;
            childToggle.onValueChanged.AddListener((value) => 
            {
                if(value)
                {
                    this.OnTimeFilterToggleChange(childToggle);
                    this.CurrentToggleTimeFilter = childToggle;
                }
            });

            if(childToggle.isOn)
            {
                this.SelectedToggleTimeFilter = childToggle;
                this.CurrentToggleTimeFilter = childToggle;
            }
        }
        // Runs the initially selected time option once, so the range values and label match the
        // starting toggle.
        this.OnTimeFilterToggleChange(this.SelectedToggleTimeFilter);
        // The calendar's own id is ignored; which calendar raised the click decides min or max.
        this.CalendarRangeFrom.OnDateClicked.AddListener((id,date) => this.OnDateClicked(0, date));
        this.CalendarRangeTo.OnDateClicked.AddListener((id,date) => this.OnDateClicked(1, date));

        // Org Filter
        this.started = true;
        // Start finishes only after the org setup coroutine ends.
        yield return this.SetupOrgFilter();
    }

    private IEnumerator SetupOrgFilter()
    {
        // Polls every frame until organization info has been loaded.
        yield return new WaitUntil(() => dataManager.OrganizationInfo != null);
        
        // Clones are appended after the template, so child 0 stays the "all groups" entry. With
        // groups [A, B] the children are all(0), A(1), B(2).
        this.FillOrgDataGroups();
        int index = 0;
        foreach(Transform child in OrgDataToggleGroup.transform)
        {
            Toggle childToggle = child.gameObject.GetComponent<Toggle>();
            if(childToggle == null)
                continue;

            // Per-iteration copy so each listener keeps its own position.
            int tmpIdx = index;
            childToggle.onValueChanged.AddListener((value) => 
            {
                if(!value)
                    return;

                this.OnOrgDataGroupChanged(tmpIdx, childToggle);
                this.CurrentToggleOrgFilter = childToggle;
            });

            // While no org toggle is current, the child is forced on. Its listener then runs
            // OnOrgDataGroupChanged(0), rendering "ALL GROUPS" and setting the current toggle, so
            // later children are left alone.
            if(this.CurrentToggleOrgFilter == null)
                childToggle.isOn = true;

            index++;

            if(childToggle.isOn)
            {
                this.SelectedToggleOrgFilter = childToggle;
                this.CurrentToggleOrgFilter = childToggle;
            }
        }
        // Marks setup done so OnEnable won't start it again.
        this.orgFilterReady = true;
    }
    
    private void FillOrgDataGroups()
    {
        // The template is itself a toggle and serves as index 0, "all groups".
        var toggleTemplate = this.OrgDataToggleGroup.transform.GetChild(0);

        // Fill Org data toggle
        foreach(var group in dataManager.OrganizationInfo.OrgGroups)
        {
            var newToggle = GameObject.Instantiate(toggleTemplate, this.OrgDataToggleGroup.transform);
            newToggle.GetComponentInChildren<Text>().text = group.GroupName;
        }
    }

    /// <summary>
    /// Index 0 selects all groups; index n selects OrgGroups[n-1]. For example, index 2 gives
    /// OrgGroups[1].
    /// </summary>
    private void OnOrgDataGroupChanged(int index, Toggle newActive)
    {
        if(index == 0)
        {
            SelectedGroup = null;
        }
        else
        {
            SelectedGroup = dataManager.OrganizationInfo.OrgGroups[index-1];
        }

        this.RenderOrgDataDisplay();
    }

    /// <summary>
    /// Reverts each group to its last applied toggle. Turning the applied toggle on fires its
    /// listener, which recomputes that filter's values and resets the current toggle.
    /// </summary>
    public void ClearAllFilters()
    {
        this.CurrentToggleTimeFilter.isOn = false;
        this.SelectedToggleTimeFilter.isOn = true;
        
        this.CurrentToggleAgeFilter.isOn = false;
        this.SelectedToggleAgeFilter.isOn = true;
        
        this.CurrentToggleGenderFilter.isOn = false;
        this.SelectedToggleGenderFilter.isOn = true;
        
        // Org toggles exist only after SetupOrgFilter, so this pair is skipped until then.
        if (this.CurrentToggleOrgFilter != null)
        {
            this.CurrentToggleOrgFilter.isOn = false;
            this.SelectedToggleOrgFilter.isOn = true;
        }
    }

    private void OnDisable()
    {
        this.ClearAllFilters();
    }

    /// <summary>
    /// Deactivating the object stops the Start coroutine, so a setup cut off while waiting for org
    /// info is restarted here.
    /// </summary>
    private void OnEnable()
    {
        if (this.started && !this.orgFilterReady)
            StartCoroutine(this.SetupOrgFilter());
    }

    public void Apply()
    {
        this.SelectedToggleTimeFilter = this.CurrentToggleTimeFilter;
        this.SelectedToggleAgeFilter = this.CurrentToggleAgeFilter;
        this.SelectedToggleGenderFilter = this.CurrentToggleGenderFilter;
        this.SelectedToggleOrgFilter = this.CurrentToggleOrgFilter;
        
        this.OnApplyFilters.Invoke();
        // Deactivation runs OnDisable and ClearAllFilters; because the applied toggles now equal
        // the current ones, the chosen options stay on.
        this.gameObject.SetActive(false);
    }

    public void ApplyAllWidgets()
    {
        // FindObjectsOfType returns only active instances, so hidden panels are not applied.
        foreach(var filter in GameObject.FindObjectsOfType<StatsFilters>())
        {
            filter.Apply();
        }
    }

    #region Time Filter

    /// <summary>
    /// Called when the user assigns a date to any of the calendars filter
    /// </summary>
    private void OnDateClicked(int id, DateTime date)
    {
        if (id == 0)
        {
            this.SelectedTimeMin = date;
        }
        else
        {
            this.SelectedTimeMax = date;
        }
        // RenderTimeDisplay may swap min and max first, so the inputs below always show an ordered
        // range. For example, From 03/10 and To 03/05 become 03/05 and 03/10.
        this.RenderTimeDisplay();

        this.CalendarFromInput.text = this.SelectedTimeMin.ToString(dateFormat);
        this.CalendarToInput.text = this.SelectedTimeMax.ToString(dateFormat);
    }

    /// <summary>
    /// Called when the user changes one of the category time filter
    /// </summary>
    private void OnTimeFilterToggleChange(Toggle newActive)
    {
        // The label is read with inactive Text included, so hidden labels still match.
        string option = newActive.GetComponentInChildren<Text>(true).text.Trim().ToLower();

        switch (option)
        {
            case "all time":
                this.SelectedTimeMin = DateTime.MinValue;
                this.SelectedTimeMax = DateTime.MaxValue;
                break;
            case "this week":
                this.SelectedTimeMin = DateTime.Today.StartOfWeek(DayOfWeek.Monday);
                // The upper bound is the current moment, including the time of day.
                this.SelectedTimeMax = DateTime.Now;
                break;
            case "last two weeks":
                // Minus 13 days spans 14 calendar days including today.
                this.SelectedTimeMin = DateTime.Today.AddDays(-13);
                this.SelectedTimeMax = DateTime.Now;
                break;
            case "this month":
                this.SelectedTimeMin = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                this.SelectedTimeMax = DateTime.Now;
                break;
            case "custom time period":
                // The custom option starts at the last 7 days including today, and prefills the
                // inputs.
                this.SelectedTimeMin = DateTime.Today.AddDays(-6);
                this.SelectedTimeMax = DateTime.Now;
                this.CalendarFromInput.text = this.SelectedTimeMin.ToString(dateFormat);
                this.CalendarToInput.text = this.SelectedTimeMax.ToString(dateFormat);
                break;
        }
        // Labels not listed above leave the range unchanged; only a label containing "custom"
        // shows the date inputs.
        this.CalendarFromInput.transform.parent.gameObject.SetActive(option.Contains("custom"));
        this.RenderTimeDisplay();
    }

    public string GetTimeFilterString()
    {
        // A bound more than 20 years from today, which includes MinValue and MaxValue, counts as
        // all time.
        if (this.SelectedTimeMin < DateTime.Today.AddYears(-20) || this.SelectedTimeMax > DateTime.Today.AddYears(20))
            return "All Time";

        return this.SelectedTimeMin.ToString("MMMM dd, yyyy") + " to " + this.SelectedTimeMax.ToString("MMMM dd, yyyy");
    }

    /// <summary>
    /// Called when the user changes one of the gender normalized filters
    /// </summary>
    private void OnGenderToggleChange(Toggle newActive)
    {
        // Any label other than all, female or male maps to "o".
        string gen = newActive.GetComponentInChildren<Text>(true).text.Trim().ToLower();

        if (gen == "all")
        {
            this.SelectedGender = "a";
        }
        else if (gen == "female")
        {
            this.SelectedGender = "f";
        }
        else if (gen == "male")
        {
            this.SelectedGender = "m";
        }
        else
        {
            this.SelectedGender = "o";
        }
        this.RenderNormalizedDataDisplay();
    }

    /// <summary>
    /// Called when the user changes one of the age normalized filters
    /// </summary>
    private void OnAgeToggleChange(Toggle newActive)
    {
        // Accepted labels are "all", "<N", ">N" and "N-M". For example, "<18" gives 0..18 and
        // "18-24" gives 18..24. Other text makes int.Parse throw.
        string age = newActive.GetComponentInChildren<Text>(true).text.Trim().ToLower();

        if (age == "all")
        {
            this.SelectedMinAge = 0;
            this.SelectedMaxAge = 999;
        }
        else if (age.StartsWith("<"))
        {
            this.SelectedMinAge = 0;
            this.SelectedMaxAge = int.Parse(age.Replace("<", ""));
        }
        else if (age.StartsWith(">"))
        {
            this.SelectedMinAge = int.Parse(age.Replace(">", ""));
            this.SelectedMaxAge = 999;
        }
        else // "-" terms
        {
            var amounts = age.Split('-');
            this.SelectedMinAge = int.Parse(amounts[0]);
            this.SelectedMaxAge = int.Parse(amounts[1]);
        }

        this.RenderNormalizedDataDisplay();
    }

    private void RenderTimeDisplay()
    {
        // Keeps the min no later than the max and stores the swap back in the fields.
        if (SelectedTimeMin > SelectedTimeMax)
        {
            var tmp = SelectedTimeMax;
            SelectedTimeMax = SelectedTimeMin;
            SelectedTimeMin = tmp;
        }

        // The presets are checked in order against values recomputed from today. A custom range
        // equal to a preset shows the preset name, and a preset chosen before midnight falls back
        // to dates after the day changes.
        if (SelectedTimeMin == DateTime.MinValue && SelectedTimeMax == DateTime.MaxValue)
        {
            this.TimeFilterDisplay.text = "• ALL TIME";
            return;
        }

        // Only the date part of the max is compared, since the presets set it to Now.
        if (SelectedTimeMin == DateTime.Today.StartOfWeek(DayOfWeek.Monday) && SelectedTimeMax.Date == DateTime.Today)
        {
            this.TimeFilterDisplay.text = "• THIS WEEK";
            return;
        }
            
        if (SelectedTimeMin == DateTime.Today.AddDays(-13) && SelectedTimeMax.Date == DateTime.Today)
        {
            this.TimeFilterDisplay.text = "• LAST TWO WEEKS";
            return;
        }
            
        if (SelectedTimeMin == new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) && SelectedTimeMax.Date == DateTime.Today)
        {
            this.TimeFilterDisplay.text = "• THIS MONTH";
            return;
        }

        string min = this.SelectedTimeMin.ToString(dateFormat);
        string max = this.SelectedTimeMax.ToString(dateFormat);

        this.TimeFilterDisplay.text = $"• {min} - {max}";
    }
    #endregion
    
    #region Normalized Data
    public string GetNormalizedDataText()
    {
        string gen = "ALL GENDERS";
        string age = "";

        // Only "f" and "m" change the label; any other code keeps ALL GENDERS.
        if (this.SelectedGender == "f")
        {
            gen = "FEMALE";
        }
        else if (this.SelectedGender == "m")
        {
            gen = "MALE";
        }

        // For example, 0/18 gives "< 18", 65/999 gives "> 65", and 18/24 gives "18 - 24". The full
        // result looks like "FEMALE + 18 - 24".
        if (this.SelectedMinAge == 0 && this.SelectedMaxAge == 999)
        {
            age = "ALL AGES";
        }
        else if (this.SelectedMinAge == 0)
        {
            age = "< " + this.SelectedMaxAge;
        }
        else if (this.SelectedMaxAge == 999)
        {
            age = "> " + this.SelectedMinAge;
        }
        else
        {
            age = this.SelectedMinAge + " - " + this.SelectedMaxAge;
        }

        return gen + " + " + age;
    }
    
    private void RenderNormalizedDataDisplay()
    {
        this.NormalizedDataDisplay.text = "• " + this.GetNormalizedDataText();
    }

    private void RenderOrgDataDisplay()
    {
        if (SelectedGroup == null)
        {
            this.OrgDataDisplay.text = "• ALL GROUPS";
            return;
        }

        this.OrgDataDisplay.text = "• " + SelectedGroup.GroupName;
    }
    #endregion
}
