/*
 * Shows one page out of TabGameObjects at a time and marks the matching tab button as selected.
 * Start hides every page except CurrentTab. SwitchPage(int) hides the old page, shows the new one
 * and can refresh its layout. It then updates CurrentTab and raises OnSwitchPage. The two enum
 * overloads turn dashboard pages into tab indices, and the index they pick depends on whether the
 * dashboard is in Lite mode. The first visit to some pages, found by their GameObject name, also
 * triggers a one-time LoadPage event sequence. HideTab and ShowTab are virtual, so subclasses can
 * replace the button styling.
 */
using System;
using System.Collections.Generic;
using SyleRio.Onboarding;
using UnityEngine;

/// <summary>
/// A Tab selection system that changes a big visual element over those buttons
/// </summary>
public class TabSelector : MonoBehaviour
{
    /// <summary>
    /// Index into TabGameObjects. Set it in the inspector to choose the page shown at Start.
    /// </summary>
    public int CurrentTab;
    
    /// <summary>
    /// An optional way to listen for when the tab has switched pages.
    /// args: tab ID
    /// </summary>
    public Action<int> OnSwitchPage;
    public GameObject[] TabGameObjects;
    public HighlightGraphics[] TabSelectorsHighlights;
    public HoverStyling[] TabSelectorHoverStyling;
    public CustomOutline[] Outlines;
    public HoverStyling.State SelectedStateOverride = HoverStyling.State.HoverIn;
    public Color OutlineSelectedColor;
    public bool RefreshLayoutOnTabChange;
    
    /// <summary>
    /// One flag per page so each LoadPage event fires at most once in the life of this component. A
    /// flag is only set when its event actually fires.
    /// </summary>
    private bool _isMyOrganizationPageLoaded = false;
    private bool _isOpenTrainingPageLoaded = false;
    private bool _isProgramsPageLoaded = false;
    private bool _isIndividualStatsPageLoaded = false;
    
    
    private void Start()
    {
        for (var i = 0; i < TabGameObjects.Length; i++)
        {
            // Null slots are skipped, so gaps in the array are allowed at Start. SwitchPage does
            // not check for null.
            if (TabGameObjects[i] == null) continue;
            if (i != CurrentTab)
            {
                HideTab(TabGameObjects[i], i);
                continue;
            }
            
            ShowTab(TabGameObjects[i], i);
        }
    }
    
    public void SwitchPage(int newTab)
    {
        // Switching to the page already shown does nothing, including not raising OnSwitchPage.
        if (CurrentTab == newTab) {
            return;
        }

	    HideTab(TabGameObjects[CurrentTab], CurrentTab);
		ShowTab(TabGameObjects[newTab], newTab);
		// These SetActive calls repeat what HideTab and ShowTab already do. They make sure the
		// page state is right even when an override skips it.
		TabGameObjects[CurrentTab].SetActive(false);
        TabGameObjects[newTab].SetActive(true);

        if (RefreshLayoutOnTabChange)
        {
            var layoutHelper = TabGameObjects[newTab].GetComponent<LayoutHelper>();
            if(layoutHelper != null)
            {
               layoutHelper.RefreshLayout(); 
            }
        }

        // CurrentTab is updated before the load events and OnSwitchPage, so listeners see the new
        // value.
        CurrentTab = newTab;

        // Page names are compared in lowercase, so the inspector name only has to match apart from
        // case. Only the first matching branch runs on any one switch.
        if (TabGameObjects[newTab].name.ToLower() == "organization" && !_isMyOrganizationPageLoaded)
        {
            _isMyOrganizationPageLoaded = true;
            EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.LoadPage)
            {
                Parameters = new Dictionary<string, object> { { "name", "my organization"} }
            });
        }
        else if (TabGameObjects[newTab].name.ToLower() == "opentraining" && !_isOpenTrainingPageLoaded && Singleton<DataManager>.Instance.AllUserStats.Data.fInitialBaseline != 0)
        {
            _isOpenTrainingPageLoaded = true;
            EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.LoadPage)
            {
                Parameters = new Dictionary<string, object> { { "name", "open training" } }
            });
        }
        else if (TabGameObjects[newTab].name.ToLower() == "programs" && !_isProgramsPageLoaded)
        {
            _isProgramsPageLoaded = true;
            EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.LoadPage)
            {
                Parameters = new Dictionary<string, object> {
                    { "name", "program" },
                    { "isAdvanced", Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedAdmin }
                }
            });
        }
        else if (TabGameObjects[newTab].name.ToLower() == "individualstats" && !_isIndividualStatsPageLoaded && Singleton<DataManager>.Instance.SessionsData.Sessions.Length != 0)
        {
            _isIndividualStatsPageLoaded = true;
            EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.LoadPage)
            {
                Parameters = new Dictionary<string, object> { { "name", "individual stats" } }
            });
        }


        OnSwitchPage?.Invoke(newTab);
    }

    public void SwitchPage(OrgDashboardPage orgDashboardPage)
    {
        switch (orgDashboardPage)
        {
            case OrgDashboardPage.Organization:
                // The Organization page uses index 10 in Lite mode and 0 otherwise. Stats (4) and
                // QuestionnaireList (5) use the same index in both modes.
                SwitchPage(Singleton<DataManager>.Instance.GetDashboardMode(DashboardPage.Organization)
                    == DashboardMode.Mode.Lite ? 10 : 0);
                break;
            case OrgDashboardPage.Stats:
                SwitchPage(4);
                break;
            case OrgDashboardPage.QuestionnaireList:
                SwitchPage(5);
                break;
            case OrgDashboardPage.Help:
                SwitchPage(Singleton<DataManager>.Instance.GetDashboardMode(DashboardPage.Organization)
                    == DashboardMode.Mode.Lite ? 11 : 7);
                break;
            // Home, QuestionnaireBuilder and any other value all go to index 9 in Lite mode and 2
            // otherwise.
            case OrgDashboardPage.Home:
            case OrgDashboardPage.QuestionnaireBuilder:
            default:
                SwitchPage(Singleton<DataManager>.Instance.GetDashboardMode(DashboardPage.Organization)
                    == DashboardMode.Mode.Lite ? 9 : 2);
                break;
        }
    }

    /// <summary>
    /// End-user dashboard mapping. Help goes to 9 or 3 and Home goes to 8 or 1, depending on Lite
    /// mode for DashboardPage.Enduser.
    /// </summary>
    public void SwitchPage(EnduserDashboardPage enduserDashboardPage)
    {
        switch (enduserDashboardPage)
        {
            case EnduserDashboardPage.UpdateProfile:
                SwitchPage(0);
                break;
            case EnduserDashboardPage.Billing:
                SwitchPage(2);
                break;
            case EnduserDashboardPage.IndividualStats:
                SwitchPage(5);
                break;
            case EnduserDashboardPage.Help:
                SwitchPage(Singleton<DataManager>.Instance.GetDashboardMode(DashboardPage.Enduser)
                    == DashboardMode.Mode.Lite ? 9 : 3);
                break;
            case EnduserDashboardPage.Home:
            default:
                SwitchPage(Singleton<DataManager>.Instance.GetDashboardMode(DashboardPage.Enduser)
                    == DashboardMode.Mode.Lite ? 8 : 1);
                break;
        }
    }
    
    /// <summary>
    /// Only one styling method is applied, in this priority order: highlight, then forced hover,
    /// then outline. A slot that is out of range or null passes on to the next method.
    /// </summary>
    public virtual void HideTab(GameObject tab, int tabID)
    {
        tab.SetActive(false);

        if (TabSelectorsHighlights.Length > tabID && TabSelectorsHighlights[tabID] != null)
        {
            TabSelectorsHighlights[tabID].IsHighlighted = false;
            return;
        }

        if (TabSelectorHoverStyling.Length > tabID && TabSelectorHoverStyling[tabID] != null)
        {
            TabSelectorHoverStyling[tabID].SetForceHoverState(false, SelectedStateOverride);
            return;
        }

        if (Outlines.Length > tabID && Outlines[tabID] != null)
        {
            Outlines[tabID].RemoveColorOverride();
        }
    }

    /// <summary>
    /// Mirrors HideTab, using the same priority, so each tab is shown and hidden by the same
    /// styling method.
    /// </summary>
    public virtual void ShowTab(GameObject tab, int tabID)
    {
        tab.SetActive(true);

        if (TabSelectorsHighlights.Length > tabID && TabSelectorsHighlights[tabID] != null)
        {
            TabSelectorsHighlights[tabID].IsHighlighted = true;
            return;
        }
        
        if (TabSelectorHoverStyling.Length > tabID && TabSelectorHoverStyling[tabID] != null)
        {
            TabSelectorHoverStyling[tabID].SetForceHoverState(true, SelectedStateOverride);
            return;
        }
        
        if (Outlines.Length > tabID && Outlines[tabID] != null)
        {
            Outlines[tabID].OverrideColor(OutlineSelectedColor);
        }
    }
}
