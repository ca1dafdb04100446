/*
 * On enable, completes its onboarding highlight step only when the organization dashboard is not
 * using fake stats data.
 */
using UnityEngine;

namespace SyleRio.Onboarding
{
    public class AutoCompleteAdminStats : AutoCompleteSequence
    {
        [SerializeField] private PopulateOrganizationDashboard _orgDashboard;
        protected override void OnEnable()
        {
            if (!_orgDashboard.UseFakeStatsData)
            {
                base.AutoComplete();
            }
        }
    }
}
