/*
 * On enable, completes its onboarding highlight step once the user has five or more stored
 * sessions.
 */
namespace SyleRio.Onboarding
{
    public class AutoCompleteInitialBaseline : AutoCompleteSequence
    {
        protected override void OnEnable()
        {
            if (Singleton<DataManager>.Instance.SessionsData.Sessions.Length >= 5)
            {
                base.AutoComplete();
            }
        }
    }
}
