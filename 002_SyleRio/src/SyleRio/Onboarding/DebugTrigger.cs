/*
 * Debug window singleton. Start adds hover cursor events to the container's children and wires a
 * close button. It also wires a clear-progress button that runs the onboarding reset coroutine and
 * shows a status object only once that coroutine's callback fires.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SyleRio.Onboarding
{
    public class DebugTrigger : Singleton<DebugTrigger>
    {
        [SerializeField] private GameObject _container;
        [SerializeField] private Button _closeWindow;
        [SerializeField] private Button _clearUserProgress;
        [SerializeField] private GameObject _clearUserProgressStatus;

        public bool IsActive;

        public void Start()
        {
            PointerCursor.Instance.AssignHoverEventsToChildren(_container.transform);
            _clearUserProgressStatus.SetActive(false);
            _clearUserProgress.onClick.AddListener(() => 
            {
                // Hidden first, so the status reflects only the latest clear request.
                _clearUserProgressStatus.SetActive(false);
                StartCoroutine(DataEditManager.Instance.ClearAllOnboardingSequences(() => 
                {
                    _clearUserProgressStatus.SetActive(true);
                }));
            });

            _closeWindow.onClick.AddListener(() =>
            {
                SetActive(false);
            });
        }

        public void SetActive(bool value)
        {
            _container.SetActive(value);
            // Mirrors the container's own active flag, not its hierarchy state.
            IsActive = _container.activeSelf;
        }
    }
}
