/*
 * On enable, completes its onboarding highlight step when the organization details report more
 * than zero users.
 */
namespace SyleRio.Onboarding
{
    public class AutoCompleteOrgPage : AutoCompleteSequence
    {
        protected override void OnEnable()
        {
            if (Singleton<DataManager>.Instance.OrganizationInfo.OrgDetails.NumUsers > 0)
            {
                base.AutoComplete();
            }
        }
    }
}
