/*
 * On start, shows the blocker and first child only when the organization dashboard uses fake stats
 * data, and asks each listed graph to fetch data with that flag. With real data it raises the
 * onboarding load-page event for "stats" once.
 */
using System.Collections.Generic;
using SyleRio.Onboarding;
using UnityEngine;

public class StatsGraphLock : MonoBehaviour
{
    public PopulateOrganizationDashboard OrgDashboard;
    public StatsGraph[] Graphs;
    public GameObject Blocker;

    public void Start()
    {
        this.Blocker.SetActive(this.OrgDashboard.UseFakeStatsData);
        transform.GetChild(0).gameObject.SetActive(this.OrgDashboard.UseFakeStatsData);
        
        foreach (var graph in this.Graphs)
        {
            graph.FetchData(this.OrgDashboard.UseFakeStatsData);
        }

        if (!this.OrgDashboard.UseFakeStatsData && !_isOnboardingLoadedOnce)
        {
            _isOnboardingLoadedOnce = true;
            EventSequenceManager.TriggerEvent(new SyleRio.Onboarding.EventSequence(SequenceTrigger.LoadPage)
            {
                Parameters = new Dictionary<string, object> { { "name", "stats" } }
            });
        }
    }
    /// <summary>
    /// The flag is per instance, so each new lock object raises the event again.
    /// </summary>
    private
        bool _isOnboardingLoadedOnce;
}
