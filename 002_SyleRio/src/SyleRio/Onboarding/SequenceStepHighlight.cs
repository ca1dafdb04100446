/*
 * Runs one onboarding highlight step: it either opens a popup at once or activates a pulsing
 * target that opens the popup when clicked, then places the popup and an outline around the target
 * and pauses the game. ShowHighlight and ShowHighlightCustom store the manager and fade duration;
 * ShowHighlightPopup fills the texts, stores the step state and starts RenderStart. RenderStart
 * fades the overlays in, wires the next buttons, computes popup and pointer offsets, raises the
 * canvas sort orders and sets Time.timeScale to zero. A next click runs RenderEnd, which restores
 * the saved time scale, clears listeners, fades out, may mark the sequence as seen, waits, then
 * advances the manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SyleRio.Onboarding
{
public class SequenceStepHighlight : SequenceStepUI
{
    // Settings
    [SerializeField] int _popupCanvasSortOrder = 2003;
    [Header("Popup")]
    [SerializeField] Vector2 _popupMargin = new Vector2(0, 50);
    /// <summary>
    /// Fraction of Screen.width on each side that counts as the edge zone; with 0.1 on a
    /// 1920-pixel-wide screen, a target whose screen x is below 192 or above 1728 is near the edge.
    /// </summary>
    [SerializeField] float _popupEdgeThresholdPercentage = 0.1f;
    [Header("Screen Scaler")]
    [SerializeField] Vector2 _referenceResolution = new Vector2(1920, 1080);

    [Header("Content")]
    [SerializeField] TextMeshProUGUI _title;
    [SerializeField] TextMeshProUGUI _description;

    [SerializeField] RectTransform _popup;
    [SerializeField] RectTransform _popupPointer;
    [SerializeField] Canvas _popupCanvas;
    [SerializeField] Canvas _fadeCanvas;
    [SerializeField] Canvas _circleCanvas;

    [Header("Outline Overlay")]
    [SerializeField] RectTransform _outlinePosition;
    [SerializeField] LayoutElement _outlineWidth;
    [SerializeField] LayoutElement _outlineHeight;

    [Header("Buttons")]
    [SerializeField] UnityEngine.UI.Button[] _nextButtons;
    [SerializeField] Button _closeButton;
    [SerializeField] Button _nextOverlayButton;

    [Header("Transition")]
    [SerializeField] Graphic[] _fadeOverlays;

    OnboardingManager _onboardingManager;

    SequenceStep _sequenceStep;

    Action _onShowPopup;
    float _fadeDuration;

    Rect _targetRect;
    Vector3 _targetPos;

    OnboardingHighlightTarget _currentHighlightTarget;
    string _currentSequenceId;
    /// <summary>
    /// Time scale saved just before RenderStart pauses the game, so that RenderEnd can put it back.
    /// </summary>
    float _timeScale;
    bool _isBypassCount;
    Vector2 _currentResolution;

    Coroutine _renderCoroutine;

    void Awake ()
    {
        _currentResolution = new Vector2(_referenceResolution.x, _referenceResolution.y);
    }

    void Start()
    {
        // The popup and the overlay next button stay hidden until RenderStart enables them.
        _popupCanvas.gameObject.SetActive(false);
        _nextOverlayButton.gameObject.SetActive(false);

        PointerCursor.Instance.AssignHoverEvent(_closeButton);
    }

    public void ShowHighlight(OnboardingManager onboardingManager, string sequenceId, SequenceStep sequenceStep, bool isShowDirectly, bool isBypassCount, Action onShowPopup, float fadeDuration)
    {
        _onboardingManager = onboardingManager;
        _onShowPopup = onShowPopup;
        _fadeDuration = fadeDuration;

        var highlightTarget = _onboardingManager.HighlightTargets[sequenceStep.HighlightId];

        if(isShowDirectly == true)
        {
            ShowHighlightPopup(sequenceId, sequenceStep, highlightTarget, isBypassCount);
        }
        else
        {
            // When the popup is not shown directly, it only opens after the target's pulse circle
            // is clicked, with the same arguments captured in the closure.
            highlightTarget.SequenceId = sequenceId;
            highlightTarget.SetActive(true);
            highlightTarget.SetPulseCircleOnClick(() => {
                ShowHighlightPopup(sequenceId, sequenceStep, highlightTarget, isBypassCount);
            });
        }

        // Clicks on the overlay are blocked until RenderStart makes the button interactable again,
        // one frame after it begins.
        _nextOverlayButton.interactable = false;
    }

    public void ShowHighlightCustom(OnboardingManager onboardingManager, string sequenceId, string highlightId, Action onClick, float fadeDuration)
    {
        _onboardingManager = onboardingManager;
        _fadeDuration = fadeDuration;

        var highlightTarget = _onboardingManager.HighlightTargets[highlightId];

        highlightTarget.SequenceId = sequenceId;
        highlightTarget.SetActive(true);
        // The custom path never opens a popup or pauses time; a click just hides the target and
        // runs the caller's callback.
        highlightTarget.SetPulseCircleOnClick(() => {
            highlightTarget.SetActive(false);
            onClick();
        });

        _nextOverlayButton.interactable = false;
    }

    public void ShowHighlightPopup(string sequenceId, SequenceStep sequenceStep, OnboardingHighlightTarget highlightTarget, bool isBypassCount)
    {
        _sequenceStep = sequenceStep;
        _currentSequenceId = sequenceId;
        _currentHighlightTarget = highlightTarget;
        _isBypassCount = isBypassCount;

        // Escaped "\n" sequences in the localized text become real line breaks, and the title
        // object is hidden when its text is blank.
        _title.text = sequenceStep.Title.GetCurrentLangText().Replace("\\n", "\n");
        _title.gameObject.SetActive(string.IsNullOrWhiteSpace(sequenceStep.Title.GetCurrentLangText()) == false);
        _description.text = sequenceStep.Description.GetCurrentLangText().Replace("\\n", "\n");

        _onShowPopup?.Invoke();

        StartCoroutine(RenderStart(true));
    }

    protected override IEnumerator RenderStart(bool isPlayAnimation = true)
    {
        // All three canvases are pushed behind the others while the popup is laid out; they are
        // raised again only after the position is set and another frame has passed.
        _popupCanvas.sortingOrder = -1;
        _fadeCanvas.sortingOrder = -1;
        _circleCanvas.sortingOrder = -1;

        _popupCanvas.gameObject.SetActive(true);

        _nextOverlayButton.gameObject.SetActive(true);

        var duration = isPlayAnimation == true ? _fadeDuration : 0f;
        for (var i = 0; i < _fadeOverlays.Length; i++)
        {
            // The alpha is set to 0 instantly and then faded to 1; the third argument makes the
            // fade ignore Time.timeScale, so it still runs once the game is paused.
            _fadeOverlays[i].CrossFadeAlpha(0f, 0f, true);
            _fadeOverlays[i].CrossFadeAlpha(1f, duration, true);
        }

        // Yields one frame before the buttons are wired and the popup rect sizes are read.
        yield return null;

        var onNextClick = new UnityEngine.Events.UnityAction(() => {
            StartCoroutine(RenderEnd(() => {
                _onboardingManager.GoToNextStep();
            }));
        });
        _nextOverlayButton.interactable = true;

        for(var i = 0; i < _nextButtons.Length; i++)
        {
            // Clearing the listeners first keeps a handler from an earlier step from firing
            // together with this one.
            _nextButtons[i].onClick.RemoveAllListeners();
            _nextButtons[i].onClick.AddListener(onNextClick);
        }

        // If the id is missing, _targetRect and _targetPos keep the values from the previous
        // render.
        if (_onboardingManager.HighlightTargets.ContainsKey(_sequenceStep.HighlightId))
        {
            _targetRect = _onboardingManager.HighlightTargets[_sequenceStep.HighlightId].RectTransform.rect;
            _targetPos = _onboardingManager.HighlightTargets[_sequenceStep.HighlightId].transform.position;

            _outlinePosition.position = new Vector3(_targetPos.x, _targetPos.y, _targetPos.z);
            _outlineWidth.preferredWidth = _targetRect.width;
            _outlineHeight.preferredHeight = _targetRect.height;
        }

        // The side is judged from the sign of the world position, while the edge test below uses
        // the screen point from Camera.main.
        var isTargetOnTheRight = _targetPos.x > 0;
        var isTargetOnTheTop = _targetPos.y > 0;

        var popupPos = Camera.main.WorldToScreenPoint(_targetPos);
        var popupEdgeThreshold = _popupEdgeThresholdPercentage * Screen.width;

        var isPopupNearEdge = popupPos.x < popupEdgeThreshold || popupPos.x > Screen.width - popupEdgeThreshold;
        
        var offsetX = 0f;
        var offsetY = 0f;
        var pointerOffsetX = 0f;
        var pointerOffsetY = 0f;
        // Because && binds tighter than ||, the side-by-side layout is used for a Horizontal
        // anchor, or for Auto when the target is near the edge. For a target 200 wide, a popup 400
        // wide and a margin of (0, 50), offsetX is 100 + 200 + 50 = 350.
        if (_currentHighlightTarget.Position == OnboardingHighlightTarget.AnchorPosition.Auto && isPopupNearEdge == true || _currentHighlightTarget.Position == OnboardingHighlightTarget.AnchorPosition.Horizontal)
        {
            offsetX = (_targetRect.width / 2 + _popup.rect.width / 2 + _popupMargin.y);
            offsetY = (_targetRect.height / 2 + _popupMargin.x);
            pointerOffsetX = -_popup.rect.width / 2;
            pointerOffsetY = -_popup.rect.height / 4;
        }
        else
        {
            // Stacked layout: the popup sits above or below the target, half the popup height plus
            // margin.y away.
            offsetX = (_targetRect.width / 2 + _popupMargin.x);
            offsetY = (_targetRect.height / 2 + _popup.rect.height / 2 + _popupMargin.y);
            pointerOffsetX = -_popup.rect.width / 4;
            pointerOffsetY = -_popup.rect.height / 2;
        }

        // Flipping the signs moves the popup away from the target's side, so a target on the right
        // gets its popup to the left.
        if (isTargetOnTheRight == true)
        {
            offsetX *= -1;
            pointerOffsetX *= -1;
        }

        if (isTargetOnTheTop == true)
        {
            offsetY *= -1;
            pointerOffsetY *= -1;
        }

        // Near an edge the popup slides another quarter of its height vertically; otherwise it
        // slides a quarter of its width horizontally, each away from the target's side.
        if(isPopupNearEdge == true)
        {
            offsetY += isTargetOnTheTop == true ? -_popup.rect.height / 4 : _popup.rect.height / 4;
        }
        else
        {
            offsetX += isTargetOnTheRight == true ? -_popup.rect.width / 4 : _popup.rect.width / 4;
        }

        // The popup is first moved onto the target in world space, and then the offsets are added
        // to its anchoredPosition in local units.
        _popup.position = new Vector3(_targetPos.x, _targetPos.y, _targetPos.z);
        _popup.anchoredPosition = new Vector2(_popup.anchoredPosition.x + offsetX, _popup.anchoredPosition.y + offsetY);
        _popupPointer.anchoredPosition = new Vector2(pointerOffsetX, pointerOffsetY);

        yield return null;

        // Fade, popup and pulse circle are stacked in that order on top of the configured sort
        // order.
        _fadeCanvas.sortingOrder = _popupCanvasSortOrder;
        _popupCanvas.sortingOrder = _popupCanvasSortOrder + 1;
        _circleCanvas.sortingOrder = _popupCanvasSortOrder + 2;

        _currentHighlightTarget.SetActive(false);

        // The game is paused only when animating, and the previous scale is saved first so
        // RenderEnd can restore it.
        if (isPlayAnimation == true)
        {
            _timeScale = Time.timeScale;
            Time.timeScale = 0f;
        }
    }

    protected override IEnumerator RenderEnd(Action callback)
    {
        // Restores the scale saved by RenderStart before the popup closes.
        Time.timeScale = _timeScale;
        _popupCanvas.gameObject.SetActive(false);
        _nextOverlayButton.gameObject.SetActive(false);

        for (var i = 0; i < _nextButtons.Length; i++)
        {
            _nextButtons[i].onClick.RemoveAllListeners();
        }

        _onboardingManager.HighlightTargets[_sequenceStep.HighlightId].OnMouseOver.RemoveAllListeners();

        for (var i = 0; i < _fadeOverlays.Length; i++)
        {
            _fadeOverlays[i].CrossFadeAlpha(1f, 0f, true);
            _fadeOverlays[i].CrossFadeAlpha(0f, _fadeDuration, true);
        }

        if(_isBypassCount == false)
        {
            // Saving runs as a separate coroutine and is not waited for before the callback.
            StartCoroutine(DataEditManager.Instance.SetOnboardingSequenceAsSeen(_currentSequenceId));
        }

        // The wait uses unscaled time, so the callback (in the popup path, GoToNextStep) runs
        // after the fade-out finishes.
        yield return new WaitForSecondsRealtime(_fadeDuration);

        callback();
    }
}
}
