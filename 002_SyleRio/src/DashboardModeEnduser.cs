/*
 * Adapts the shared dashboard mode switching to the end-user dashboard. After the base class
 * switches between Standard and Lite, the override re-selects whichever home or help page is
 * active on the tab selector and moves the graph into that mode's container. On switches after
 * initial setup it also starts onboarding: Standard mode raises a page-load event, while Lite mode
 * marks the Lite sequence as seen. The stored mode preference is read and written through
 * DataManager under the end-user page key. The leaderboard is only shown when it is enabled and at
 * least three sessions exist.
 */
using UnityEngine;
using System;
using SyleRio.Onboarding;
using System.Collections.Generic;

public class DashboardModeEnduser : DashboardMode
{

    [Header("Pages")]
    [SerializeField] private GameObject _standardHome;
    [SerializeField] private GameObject _liteHome;
    [SerializeField] private GameObject _helpPage;
    
    [Header("Graph")]
    [SerializeField] private Transform _graph;
    [SerializeField] private Transform _graphParentStandard;
    [SerializeField] private Transform _graphParentLite;

    protected override void SwitchMode(Mode mode, bool isInitialSetup, bool isUpdatePreference = false)
    {
        base.SwitchMode(mode, isInitialSetup, isUpdatePreference);

        // Runs after base.SwitchMode so the pages it activated are checked; either home variant
        // maps to the same Home tab.
        if (_standardHome.activeInHierarchy || _liteHome.activeInHierarchy)
        {
            _tabSelector.SwitchPage(EnduserDashboardPage.Home);
        }

        // Checked after Home, so if both were active the Help tab is the one left selected.
        if (_helpPage.activeInHierarchy)
        {
            _tabSelector.SwitchPage(EnduserDashboardPage.Help);
        }

        // One graph instance is shared by both layouts and reparented on each switch.
        _graph.SetParent(mode == Mode.Lite ? _graphParentLite : _graphParentStandard);
        // Index 0 keeps the graph as the first child of its new parent.
        _graph.SetSiblingIndex(0);

        // Triggering Onboarding sequences
        if (!isInitialSetup)
        {
            if (mode == Mode.Standard)
            {
                EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.LoadPage)
                {
                    Parameters = new Dictionary<string, object>()
                    {
                        { "name", "enduser dashboard" }
                    }
                });
            }
            else if (mode == Mode.Lite)
            {
                // The coroutine is started on DataManager.Instance.
                DataManager.Instance.RunCoroutine(DataEditManager.Instance.SetOnboardingSequenceAsSeen("enduser_dashboard_lite"));      
            }
        }
    }

    protected override Mode GetDashboardMode()
    {
        return DataManager.Instance.GetDashboardMode(DashboardPage.Enduser);
    }

    protected override void UpdatePreference(Mode mode, Action<bool> callback = null)
    {
        DataManager.Instance.SetDashboardMode(DashboardPage.Enduser, mode, callback);
    }

    protected override void SwitchToHomePage()
    {
        _tabSelector.SwitchPage(EnduserDashboardPage.Home);
    }

    protected override bool ToggleObjectsConditions(Mode mode, string name)
    {
        // Lowercasing lets any casing of the name match the case label.
        name = name.ToLower();
        switch (name)
        {
            case "leaderboard":
                // For example, 2 sessions returns false even when the leaderboard is enabled;
                // names other than the leaderboard always return true.
                if (DataManager.Instance.AllUserInfo.Data.LeaderboardState == "disable" || DataManager.Instance.SessionsData.Sessions.Length < 3)
                {
                    return false;
                }
                break;
        }

        return true;
    }

}
