/*
 * On enable, completes its onboarding highlight step once the user has at least one stored
 * session.
 */
namespace SyleRio.Onboarding
{
    public class AutoCompleteGetStarted : AutoCompleteSequence
    {
        protected override void OnEnable()
        {
            if (Singleton<DataManager>.Instance.SessionsData.Sessions.Length >= 1)
            {
                base.AutoComplete();
            }
        }
    }
}
