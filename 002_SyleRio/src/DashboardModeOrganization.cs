/*
 * Adapts the shared dashboard mode switching to the organization dashboard. After the base class
 * switches mode, the override re-selects on the tab selector whichever home, organization or help
 * page is active. The checks run in that order, so the last active page wins. The mode preference
 * is read and stored through DataManager under the organization page key, and the optional
 * callback is passed on unchanged.
 */
using UnityEngine;
using System;
using SyleRio.Onboarding;

public class DashboardModeOrganization : DashboardMode
{

    [Header("Pages")]
    [SerializeField] private GameObject _standardHome;
    [SerializeField] private GameObject _liteHome;
    [SerializeField] private GameObject _orgPage;
    [SerializeField] private GameObject _helpPage;

    protected override void SwitchMode(Mode mode, bool isInitialSetup, bool isUpdatePreference = false)
    {
        base.SwitchMode(mode, isInitialSetup, isUpdatePreference);

        if (_standardHome.activeInHierarchy || _liteHome.activeInHierarchy)
        {
            _tabSelector.SwitchPage(OrgDashboardPage.Home);
        }

        if (_orgPage.activeInHierarchy)
        {
            _tabSelector.SwitchPage(OrgDashboardPage.Organization);
        }

        if (_helpPage.activeInHierarchy)
        {
            _tabSelector.SwitchPage(OrgDashboardPage.Help);
        }

    }

    protected override Mode GetDashboardMode()
    {
        return DataManager.Instance.GetDashboardMode(DashboardPage.Organization);
    }

    protected override void UpdatePreference(Mode mode, Action<bool> callback = null)
    {
        DataManager.Instance.SetDashboardMode(DashboardPage.Organization, mode, callback);
    }

    protected override void SwitchToHomePage()
    {
        _tabSelector.SwitchPage(OrgDashboardPage.Home);
    }

}
