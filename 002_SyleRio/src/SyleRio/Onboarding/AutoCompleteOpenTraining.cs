/*
 * On enable, completes its onboarding highlight step when the stored user stats hold a nonzero
 * fInitialBaseline.
 */
namespace SyleRio.Onboarding
{
    public class AutoCompleteOpenTraining : AutoCompleteSequence
    {
        protected override void OnEnable()
        {
            if (Singleton<DataManager>.Instance.AllUserStats.Data.fInitialBaseline != 0f)
            {
                base.AutoComplete();
            }
        }
    }
}
