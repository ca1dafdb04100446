/*
 * Marks a UI element that the onboarding tour can point at, and lets the manager find it by Id.
 * Start gives the object a fully transparent Image that ignores raycasts and applies the Area and
 * alert-circle setup. Pointer hover raises OnMouseOver. SetActive and SetAlertCircle decide
 * whether the Button is visible by reading the target's own flag and OnboardingManager's
 * IsSequenceActive.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

namespace SyleRio.Onboarding
{
    public class OnboardingHighlightTarget : MonoBehaviour, IPointerEnterHandler
    {
        /// <summary>
        /// Dictionary key in OnboardingManager.HighlightTargets, so it must be non-null and unique
        /// among all targets in the scene.
        /// </summary>
        public string Id;

        /// <summary>
        /// Optional: if the highlight target can be completed via a sequence
        /// E.g. one-time user form completion 
        /// </summary>
        public string SequenceId { get; set; }
        public bool IsActive;

        //Hierarchy
        //Root
        //  - Image with Button
        //  - Area --- optional
        //  - PurpleCircle --- optional
        //      - Alert Child --- optional

        [Header("Setup")]
        [SerializeField] private Button Button;
        [SerializeField] private GameObject Area;
        [SerializeField] private bool IsAreaClickable;
        [SerializeField] private GameObject PurpleCircle;
        [Header("Optional")]
        [SerializeField] private AlertChild AlertChild; 

        public enum AnchorPosition
        {
            Auto,
            Vertical,
            Horizontal,
        }
        public AnchorPosition Position;

        public RectTransform RectTransform { get; set; }
        /// <summary>
        /// Assigned in Start, so listeners must be added after Start has run.
        /// </summary>
        public UnityEvent OnMouseOver { get; set; }

        private Image image;
        private void Start()
        {
            OnMouseOver = new UnityEvent();
            RectTransform = GetComponent<RectTransform>();

            image = gameObject.AddComponent(typeof(Image)) as Image;
            image.raycastTarget = false;
            image.color = new Color(0, 0, 0, 0);

            if (Area != null)
            {
                // The Area is shown only when IsAreaClickable is set and is hidden otherwise.
                Area.SetActive(IsAreaClickable);
            }
            
            if (AlertChild != null)
            {
                PurpleCircle.SetActive(false);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            OnMouseOver.Invoke();
        }

        /// <summary>
        /// Stores the flag before calling SetAlertCircle, because SetAlertCircle reads IsActive.
        /// </summary>
        public void SetActive(bool value)
        {
            IsActive = value;
            SetAlertCircle(IsActive);

            if (AlertChild != null)
            {
                AlertChild.SetState(value);
            }
        }

        public void SetAlertCircle(bool value)
        {
            // Shows the button only if all three hold: no sequence is running, the target is
            // active, and value is true. For example, while a sequence runs, the button stays
            // hidden even with IsActive and value both true.
            Button.gameObject.SetActive(!Singleton<OnboardingManager>.Instance.IsSequenceActive && IsActive && value);
        }

        public void SetPulseCircleOnClick(UnityAction call)
        {
            // Removes earlier listeners first, so each call leaves exactly one click handler.
            Button.onClick.RemoveAllListeners();
            Button.onClick.AddListener(call);
        }
    }
}
