/*
 * Shows a popup step built from a foreground image over a background image, with one button that
 * leaves the step and moves on to the next. Init resets state and wires that button, then
 * LoadMedia hides the popup, fetches both sprites and calls RenderStart when both have arrived, or
 * after a timeout. Visibility is driven by FadePopup, which fades the canvas group and the overlay
 * in opposite directions. _totalRequestCounter is bumped on each Init and checked by every
 * asynchronous step, so work left over from an earlier step is dropped.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static UnityEngine.UI.AspectRatioFitter;

namespace SyleRio.Onboarding
{

public class SequenceStepPopupUINewFeature : SequenceStepUI
{
    [Header("Setup")]
    [SerializeField] private PopupScrollScaler _popupScrollScaler;
    [SerializeField] private Button _closeButton;
    [SerializeField] private Image _image;
    [SerializeField] private Image _backgroundImage;

    [SerializeField] private TextMeshProUGUI _title;
    [SerializeField] private TextMeshProUGUI _description;
    [SerializeField] private ScrollRect _textScrollRect;

    [SerializeField] private CanvasGroup _canvasGroup;
    [SerializeField] private Graphic _overlay;

    [Header("Transition")]
    [SerializeField] private float _mediaLoadtimeLimit = 2f;
    [SerializeField] private float _delayRenderStart = 0.1f;
    [SerializeField] private float _delayAfterFade = 0.1f;

    private MediaSource _mediaSource;
    private int _totalRequestCounter;
    private float _fadeDuration;
    private bool _isMediaLoaded;

    public void Init(
        OnboardingManager onboardingManager,
        SequenceStep sequenceStep,
        MediaSource mediaSource, 
        string mediaUrl,
        string backgroundUrl,
        float fadeDuration
    ) {
        // Incremented first so callbacks still pending from the previous step no longer match.
        _totalRequestCounter++;
        _overlay.gameObject.SetActive(true);
        _mediaSource = mediaSource;
        _fadeDuration = fadeDuration;

        _title.text = sequenceStep.Title.GetCurrentLangText().Replace("\\n", "\n");
        _description.text = sequenceStep.Description.GetCurrentLangText().Replace("\\n", "\n");
        _textScrollRect.ScrollToTop();

        _closeButton.onClick.RemoveAllListeners();
        // The close button fades the popup out and then advances to the next step.
        _closeButton.onClick.AddListener(() => DataManager.Instance.RunCoroutine(RenderEnd(() => onboardingManager.GoToNextStep())));

        PointerCursor.Instance.AssignHoverEvent(_closeButton);

        DataManager.Instance.RunCoroutine(LoadMedia(mediaUrl.Trim(), backgroundUrl.Trim()));
    }

    private IEnumerator LoadMedia(string mediaUrl, string backgroundUrl) {
        _isMediaLoaded = false;

        // Hide Popup by setting alpha to 0
        DataManager.Instance.RunCoroutine(FadePopup(0f, 0f, true));

        ShowImage(
            _mediaSource,
            mediaUrl,
            backgroundUrl,
            () => DataManager.Instance.RunCoroutine(RenderStart(true))
        );

        int currentRequestCounter = _totalRequestCounter;

        // Timeout if media is still not loaded
        yield return new WaitForSecondsRealtime(_mediaLoadtimeLimit);
        // Renders even if one or both sprites are missing, provided no render has happened and no
        // newer Init has started.
        if(!_isMediaLoaded && currentRequestCounter == _totalRequestCounter) {
            DataManager.Instance.RunCoroutine(RenderStart(true));
        }
    }

    // RenderStart, PlayStart
    protected override IEnumerator RenderStart(bool isPlayAnimation = true) {

        _popupScrollScaler.RefreshPopupScrollSize(enableAnimation: true, _fadeDuration, forceOption: 1);
        // Marks loaded before the delay so the timeout in LoadMedia does not render again.
        _isMediaLoaded = true;

        // Wait for popup scaled
        yield return new WaitForSecondsRealtime(_delayRenderStart);

        float fade = isPlayAnimation ? _fadeDuration : 0f;

        // Forces full alpha before the FadePopup starts, so it lerps from full alpha and only
        // affects the overlay visibly.
        _canvasGroup.alpha = 1f;
        DataManager.Instance.RunCoroutine(FadePopup(1f, fade, true));
    } 

    // PlayEnd, RenderEnd
    protected override IEnumerator RenderEnd(Action callback) {
        // The popup fades out over the fade duration while this coroutine waits for that duration
        // plus the extra delay.
        DataManager.Instance.RunCoroutine(FadePopup(0f, _fadeDuration, true));
        int currentRequestCounter = _totalRequestCounter;

        yield return new WaitForSecondsRealtime(_fadeDuration + _delayAfterFade);
        // Skips navigation if a newer Init started during the wait.
        if(currentRequestCounter == _totalRequestCounter) {
            callback();
        }
    }

    private void ShowImage(MediaSource source, string mediaUrl, string backgroundUrl, Action callback) {
        // Both fetch callbacks share these flags, so whichever sprite arrives second runs the
        // callback, and it runs once.
        bool isImageDoneFetching = false;
        bool isBackgroundDoneFetching = false;

        int currentRequestCounter = _totalRequestCounter;

        MediaHelper.FetchSpriteFromSource(source, mediaUrl, sprite => {
            if(currentRequestCounter == _totalRequestCounter) {
                isImageDoneFetching = true;
                _image.sprite = sprite;
                if(isBackgroundDoneFetching) {
                    callback();
                }
            }
        });

        MediaHelper.FetchSpriteFromSource(source, backgroundUrl, sprite => {
            if(currentRequestCounter == _totalRequestCounter) {
                isBackgroundDoneFetching = true;
                _backgroundImage.sprite = sprite;
                if(isImageDoneFetching) {
                    callback();
                }
            }
        });
    }

    private IEnumerator FadePopup(float alpha, float duration, bool ignoreTimeScale) {
        // The overlay takes the complementary alpha: fading the popup to 1 fades the overlay to 0,
        // and the reverse.
        _overlay.CrossFadeAlpha(1f-alpha, duration, ignoreTimeScale);

        float initialAlpha = _canvasGroup.alpha;
        float elapsedTime = 0f;
        while(elapsedTime < duration) {
            _canvasGroup.alpha = Mathf.Lerp(initialAlpha, alpha, elapsedTime / duration);
            elapsedTime += Time.deltaTime;
            yield return null;
        }
        // Sets the exact target at the end; with zero duration the loop is skipped and only this
        // line applies.
        _canvasGroup.alpha = alpha;
    }
}

}
