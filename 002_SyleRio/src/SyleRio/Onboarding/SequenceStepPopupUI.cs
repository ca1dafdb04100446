/*
 * Sets up, shows and hides one onboarding popup step that carries either an image or a video. Init
 * resets per-step state, sizes the popup, fills the text, wires the navigation, action and close
 * buttons and the radio options, then starts LoadMedia. LoadMedia fetches the media and calls
 * RenderStart once it is ready, or after a timeout if it has not loaded by then. RenderStart
 * resizes the scroll area and button row and fades the overlay away; RenderEnd covers the popup,
 * hides the media and runs a navigation callback. Each Init bumps _totalRequestCounter, and every
 * asynchronous callback compares the value it captured against it, so late results from an earlier
 * step are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace SyleRio.Onboarding
{

public class SequenceStepPopupUI : SequenceStepUI
{
    [Header("Setup")]
    [SerializeField] private PopupScrollScaler _popupScrollScaler;
    [SerializeField] private Image _image;
    [SerializeField] private StreamVideo _video;

    [SerializeField] private TextMeshProUGUI _title;
    [SerializeField] private TextMeshProUGUI _description;
    [SerializeField] private ScrollRect _textScrollRect;

    [Header("Container")]
    [SerializeField] private RectTransform _container;
    [SerializeField] private VerticalLayoutGroup _mediaContainer;
    [SerializeField] private RadioGroupText _radioGroup;

    [Header("Buttons")]
    [SerializeField] private Button _nextButton;
    [SerializeField] private Button _previousButton;
    [SerializeField] private Button _closeButton;
    [SerializeField] private Button _closeButtonContent;
    [SerializeField] private Button _primaryButton;
    [SerializeField] private TMP_Text _primaryButtonText;
    [SerializeField] private Button _secondaryButton;
    [SerializeField] private TMP_Text _secondaryButtonText;
    [SerializeField] private GameObject _buttonGap;
    /// <summary>
    /// Preferred height of the button row when the primary, secondary or in-content close button is
    /// active; otherwise ScaleButtonHeight animates the row to 0.
    /// </summary>
    [SerializeField] private float _buttonHeight = 50f;
    [SerializeField] private LayoutElement _buttonContainer;

    [Header("Button Colors Normal")]
    [SerializeField] private ColorBlock _normalColors;
    [Header("Button Colors Outline")]
    [SerializeField] private ColorBlock _outlineColors;

    [Header("Popup Small")]
    [SerializeField] private float _popupWidthSmall = 640f;
    /// <summary>
    /// Left, right and top padding of the media container for small popups; SetPopupStyle never
    /// changes the bottom padding.
    /// </summary>
    [SerializeField] private int _mediaMarginSmall;

    [Header("Popup Big")]
    [SerializeField] private float _popupWidthBig = 750f;
    [SerializeField] private int _mediaMarginBig = 50;

    [Header("Media Style")]
    [SerializeField] private RectTransform _mediaContainerTransform;
    [SerializeField] private LayoutElement _mediaContainerLayoutElement;
    [SerializeField] private AspectRatioFitter _imageRatioFitter;
    [SerializeField] private RectTransform _imageTransform;
    [SerializeField] private AspectRatioFitter _videoRatioFitter;
    [SerializeField] private RectTransform _videoTransform;

    [SerializeField] private CanvasGroup _canvasGroup;
    [SerializeField] private Graphic _overlay;
    [SerializeField] private Graphic _mediaOverlay;

    [Header("Transition")]
    [SerializeField] private float _mediaLoadtimeLimit = 2f;
    [SerializeField] private float _delayRenderStart = 0.1f;
    /// <summary>
    /// Real-time pause in RenderEnd between covering the popup and hiding the media and running the
    /// callback.
    /// </summary>
    [SerializeField] private float _delayAfterFade = 0.1f;

    private StepCircle _stepCircle;

    private MediaSource _mediaSource;
    private MediaType _mediaType;
    private PopupSize _popupSize;
    /// <summary>
    /// Generation number, incremented on every Init; coroutines and fetch callbacks capture it and
    /// act only if it is unchanged.
    /// </summary>
    private int _totalRequestCounter;
    private float _fadeDuration;
    /// <summary>
    /// Reset to false by LoadMedia and set to true by RenderStart, so the timeout in LoadMedia does
    /// not render a second time after the media has arrived.
    /// </summary>
    private bool _isMediaLoaded;
    /// <summary>
    /// Looked up from the secondary button the first time that button is shown, then reused.
    /// </summary>
    private HoverStyling _secondaryButtonStyling;

    public void Init(
        OnboardingManager onboardingManager,
        SequenceStep sequenceStep,
        MediaSource mediaSource,
        string mediaUrl,
        StepCircle stepCircle,
        bool isPreviousButtonEnabled,
        bool isNextButtonEnabled,
        Action<OnboardingManager.OnboardingEvents> onPrimaryButtonClick,
        Action<OnboardingManager.OnboardingEvents> onSecondaryButtonClick,
        float fadeDuration,
        int defaultRadioIndex
    ) {
        // Incrementing before any new callback captures the counter invalidates everything still
        // pending from the previous step.
        _totalRequestCounter++;
        // The overlay stays up until RenderStart fades it out, hiding the half-built content.
        _overlay.gameObject.SetActive(true);
        _mediaOverlay.gameObject.SetActive(false);
        _stepCircle = stepCircle;
        _mediaSource = mediaSource;
        _mediaType = MediaHelper.ParseMediaType(sequenceStep.MediaType);
        _fadeDuration = fadeDuration;
        // GetPopupSize returns only Small or Big, so one of the two branches below always applies.
        _popupSize = GetPopupSize(sequenceStep.Size);

        if(_popupSize == PopupSize.Small) {
            SetPopupStyle(_popupWidthSmall, _mediaMarginSmall);
        } else if (_popupSize == PopupSize.Big) {
            SetPopupStyle(_popupWidthBig, _mediaMarginBig);
        }

        // Turns the two-character sequence backslash-n in the localized text into a real line
        // break.
        _title.text = sequenceStep.Title.GetCurrentLangText().Replace("\\n", "\n");
        _description.text = sequenceStep.Description.GetCurrentLangText().Replace("\\n", "\n");
        // Unknown or null alignment values leave the previous alignment in place.
        SetTextAlignment(_description, sequenceStep.TextAlign);
        _textScrollRect.ScrollToTop();

        if(isPreviousButtonEnabled) {
            _previousButton.gameObject.SetActive(true);
            _previousButton.interactable = true;
            // The same popup instance is reused for each step, so old listeners are removed first;
            // otherwise one click would also run earlier steps' navigation.
            _previousButton.onClick.RemoveAllListeners();
            _previousButton.onClick.AddListener(() => {
                // Disabling the button stops a second click from starting another RenderEnd before
                // the step changes; the next Init re-enables it.
                _previousButton.interactable = false;
                DataManager.Instance.RunCoroutine(RenderEnd(() => onboardingManager.GoToPreviousStep()));
            });
        } else {
            _previousButton.gameObject.SetActive(false);
        }

        if(isNextButtonEnabled) {
            _nextButton.gameObject.SetActive(true);
            _nextButton.interactable = true;
            _nextButton.onClick.RemoveAllListeners();
            _nextButton.onClick.AddListener(() => {
                _nextButton.interactable = false;
                DataManager.Instance.RunCoroutine(RenderEnd(() => onboardingManager.GoToNextStep()));
            });
        } else {
            _nextButton.gameObject.SetActive(false);
        }

        _closeButton.onClick.RemoveAllListeners();
        _closeButton.onClick.AddListener(onboardingManager.ClosePopup);

        // Primary button
        bool isPrimaryButtonShow = onPrimaryButtonClick != null && !string.IsNullOrWhiteSpace(sequenceStep.PrimaryButton.GetCurrentLangText());
        // Shown only when a handler is given and the localized label is not blank; a label of only
        // spaces hides the button.
        if(isPrimaryButtonShow) {
            _primaryButtonText.text = sequenceStep.PrimaryButton.GetCurrentLangText();
            _primaryButton.onClick.RemoveAllListeners();
            _primaryButton.onClick.AddListener(() => onPrimaryButtonClick.Invoke(onboardingManager.Events));
            _primaryButton.gameObject.SetActive(true);
        } else {
            _primaryButton.gameObject.SetActive(false);
        }

        // Secondary button
        bool isSecondaryButtonShow = onSecondaryButtonClick != null && !string.IsNullOrWhiteSpace(sequenceStep.SecondaryButton.GetCurrentLangText());
        if(isSecondaryButtonShow) {
            _secondaryButtonText.text = sequenceStep.SecondaryButton.GetCurrentLangText();
            if(_secondaryButtonStyling == null) {
                _secondaryButtonStyling = _secondaryButton.GetComponent<HoverStyling>();
            }
            SetButtonStyle(_secondaryButtonStyling, sequenceStep.SecondaryButtonStyle);
            _secondaryButton.onClick.RemoveAllListeners();
            _secondaryButton.onClick.AddListener(() => onSecondaryButtonClick.Invoke(onboardingManager.Events));
            _secondaryButton.gameObject.SetActive(true);
        } else {
            _secondaryButton.gameObject.SetActive(false);
        }

        // Close button
        if(!isNextButtonEnabled && !isPrimaryButtonShow) {
            // The in-content close button is shown only when there is neither a next button nor a
            // primary button, giving the button row an exit.
            _closeButtonContent.onClick.RemoveAllListeners();
            _closeButtonContent.onClick.AddListener(onboardingManager.ClosePopup);
            _closeButtonContent.gameObject.SetActive(true);
        } else {
            _closeButtonContent.gameObject.SetActive(false);
        }

        // The gap separates the secondary button from a neighbour: the primary button, or the
        // in-content close button, which is on whenever next is disabled and primary is hidden.
        // Secondary plus next only leaves the gap off.
        _buttonGap.SetActive(isSecondaryButtonShow && (isPrimaryButtonShow || !isNextButtonEnabled));

        PointerCursor.Instance.AssignHoverEvent(_closeButton);
        PointerCursor.Instance.AssignHoverEvent(_closeButtonContent);
        PointerCursor.Instance.AssignHoverEvent(_previousButton);
        PointerCursor.Instance.AssignHoverEvent(_nextButton);
        PointerCursor.Instance.AssignHoverEvent(_primaryButton);
        PointerCursor.Instance.AssignHoverEvent(_secondaryButton);

        if(sequenceStep.RadioOptions != null && sequenceStep.RadioOptions.Length > 0) {
            // Options from the previous step are removed before the group builds the new ones.
            _radioGroup.transform.ClearAllChildren();
            _radioGroup.Init(
                sequenceStep.RadioOptions,
                defaultRadioIndex,
                onboardingManager.OnOptionSelect
            );
            _radioGroup.gameObject.SetActive(true);
            PointerCursor.Instance.AssignHoverEventsToChildren(_radioGroup.transform);
        } else {
            _radioGroup.gameObject.SetActive(false);
        }

        // A null URL becomes an empty string before Trim; an unknown render method string falls
        // back to Center.
        DataManager.Instance.RunCoroutine(LoadMedia((mediaUrl ?? "").Trim(), GetMediaRenderMethod(sequenceStep.MediaRenderMethod)));
    }

    /// <summary>
    /// Only the width is replaced; the container keeps its current height.
    /// </summary>
    private void SetPopupStyle(float width, int padding) {
        _container.sizeDelta = new Vector2(width, _container.sizeDelta.y);
        _mediaContainer.padding.left = padding;
        _mediaContainer.padding.right = padding;
        _mediaContainer.padding.top = padding;
    }

    /// <summary>
    /// Picks the ratio fitter setup for the render method, starts the image or video fetch, then
    /// waits out the load limit as a fallback.
    /// </summary>
    private IEnumerator LoadMedia(string mediaUrl, MediaRenderMethod renderMode) {
        _isMediaLoaded = false;

        // Display background overlay until media is fully loaded
        _overlay.CrossFadeAlpha(1f, 0f, true);
        // A zero-duration CrossFadeAlpha sets the alpha at once, so both overlays are fully opaque
        // before loading starts.
        _mediaOverlay.CrossFadeAlpha(1f, 0f, true);

        if(_mediaType == MediaType.Image) {
            if(renderMode == MediaRenderMethod.Fit) {
                // Fit makes the image fitter match the media container's own proportions, e.g. a
                // 640 by 360 container gives 640 / 360 ≈ 1.78.
                _imageRatioFitter.aspectRatio = _mediaContainerTransform.sizeDelta.x / _mediaContainerTransform.sizeDelta.y;
            } else {
                // Other modes use a square ratio and place the image through its pivot.
                _imageRatioFitter.aspectRatio = 1f;
                SetMediaAnchor(renderMode, _imageTransform);
            }

            ShowImage(
                _mediaSource,
                mediaUrl,
                () => DataManager.Instance.RunCoroutine(RenderStart(true))
            );
        } else {

            if(renderMode == MediaRenderMethod.Fit) {
                // Fit keeps the whole video inside the container; the other modes fill it and
                // crop, with the pivot choosing which edge stays visible.
                _videoRatioFitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            } else {
                _videoRatioFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                SetMediaAnchor(renderMode, _videoTransform);
            }

            ShowVideo(
                _mediaSource,
                mediaUrl,
                () => DataManager.Instance.RunCoroutine(RenderStart(true))
            );
        }

        int currentRequestCounter = _totalRequestCounter;

        // Timeout if media is still not loaded
        yield return new WaitForSecondsRealtime(_mediaLoadtimeLimit);
        // Renders without media only if RenderStart has not run yet and no newer Init has started
        // since this request.
        if(!_isMediaLoaded && currentRequestCounter == _totalRequestCounter) {
            DataManager.Instance.RunCoroutine(RenderStart(true));
        }
    }

    /// <summary>
    /// Top keeps the top edge fixed, Bottom the bottom edge, and any other mode the centre.
    /// </summary>
    private void SetMediaAnchor(MediaRenderMethod renderMode, RectTransform mediaTransform) {
        if(renderMode == MediaRenderMethod.Top) {
            mediaTransform.pivot = new Vector2(0.5f, 1f);
        } else if(renderMode == MediaRenderMethod.Bottom) {
            mediaTransform.pivot = new Vector2(0.5f, 0f);
        } else {
            mediaTransform.pivot = new Vector2(0.5f, 0.5f);
        }
    }

    // RenderStart, PlayStart
    protected override IEnumerator RenderStart(bool isPlayAnimation = true) {

        // The scroll resize and the button row animation both run for the fade duration while this
        // coroutine waits.
        _popupScrollScaler.RefreshPopupScrollSize(enableAnimation: true, _fadeDuration, forceOption: 1);
        DataManager.Instance.RunCoroutine(ScaleButtonHeight(_fadeDuration));
        // Set before the delay so a timeout that fires during the wait does not start a second
        // render.
        _isMediaLoaded = true;

        // Wait for popup scaled
        yield return new WaitForSecondsRealtime(_delayRenderStart);

        float fade = isPlayAnimation ? _fadeDuration : 0f;

        ShowPopup(true);
        _overlay.CrossFadeAlpha(0f, fade, true);
        // A step may have no step circle.
        if(_stepCircle != null) {
            _stepCircle.SetActive(true, fade);
        }
    } 

    // PlayEnd, RenderEnd
    protected override IEnumerator RenderEnd(Action callback) {
        // Covers the popup immediately so the media teardown below is not seen.
        _overlay.CrossFadeAlpha(1f, 0f, true);
        int currentRequestCounter = _totalRequestCounter;

        yield return new WaitForSecondsRealtime(_delayAfterFade);
        // If a newer Init started during the delay, this exit is abandoned so it neither hides the
        // new step's media nor navigates again.
        if(currentRequestCounter == _totalRequestCounter) {
            if(_video.gameObject.activeSelf) {
                _video.Hide();
                _video.gameObject.SetActive(false);
            }
            if(_image.gameObject.activeSelf) {
                _image.gameObject.SetActive(false);
            }

            callback();
        }
    }

    /// <summary>
    /// Animates the button row's preferred height from its current value to the target using
    /// unscaled time.
    /// </summary>
    private IEnumerator ScaleButtonHeight(float duration) {
        int currentRequestCounter = _totalRequestCounter;
        float currentHeight = _buttonContainer.preferredHeight;
        // The target is _buttonHeight if any button in the row is active, otherwise 0; nothing
        // moves when already at the target.
        float targetHeight = _primaryButton.gameObject.activeSelf || _secondaryButton.gameObject.activeSelf || _closeButtonContent.gameObject.activeSelf ? _buttonHeight : 0f;
        if(currentHeight != targetHeight) {
            float elapsedTime = 0f;
            while(elapsedTime < duration) {
                // Progress is elapsed over duration; with duration 0.5, height 0 and target 50, an
                // elapsed time of 0.1 gives 10.
                _buttonContainer.preferredHeight = Mathf.Lerp(currentHeight, targetHeight, elapsedTime / duration);
                elapsedTime += Time.unscaledDeltaTime;
                yield return null;
            }
            // The final snap to the target is skipped if a newer Init has started; with zero
            // duration the loop never runs and only this snap applies.
            if(currentRequestCounter == _totalRequestCounter) {
                _buttonContainer.preferredHeight = targetHeight;
            }
        }
    }

    /// <summary>
    /// Clears the old sprite and hides any video before fetching, so the previous step's media is
    /// not shown.
    /// </summary>
    private void ShowImage(MediaSource source, string URL, Action callback) {
        _image.sprite = null;

        if(_video.gameObject.activeSelf) {
            _video.Hide();
            _video.gameObject.SetActive(false);
        }

        int currentRequestCounter = _totalRequestCounter;

        MediaHelper.FetchSpriteFromSource(source, URL, sprite => {
            if(currentRequestCounter == _totalRequestCounter) {
                // The media height follows the sprite's aspect at the popup width, e.g. width 640
                // and a 1280 by 720 sprite give 640 × 720 / 1280 = 360.
                _mediaContainerLayoutElement.preferredHeight = _container.sizeDelta.x * sprite.rect.height / sprite.rect.width;
                _image.sprite = sprite;
                _image.preserveAspect = true;
                _image.gameObject.SetActive(true);
                callback();
            }
        });
    }

    private void ShowVideo(MediaSource source, string URL, Action callback) {
        if(_image.gameObject.activeSelf) {
            _image.gameObject.SetActive(false);
        }

        int currentRequestCounter = _totalRequestCounter;

        // Reserves a 16:9 area from the popup width before playback starts, e.g. 750 wide gives
        // 421.875.
        _mediaContainerLayoutElement.preferredHeight = _container.sizeDelta.x * 9f / 16f; // 16:9 aspect ratio

        switch(source) {
            // Local and URL sources are both played through the video player's URL source.
            case MediaSource.Local:
            case MediaSource.URL:
                _video.gameObject.SetActive(true);
                DataManager.Instance.RunCoroutine(_video.PlayVideo(UnityEngine.Video.VideoSource.Url, URL, enableControls: true, callback: () => {
                    if(currentRequestCounter == _totalRequestCounter) {
                        callback();
                    }
                }));
                break;
            case MediaSource.CDN:
                // CDN videos are fetched first and played from the returned path.
                DataManager.Instance.CDNWrapper.GetObject(URL, (success, path) => {
                    if(currentRequestCounter != _totalRequestCounter) {
                        return;
                    }
                    if(success) {
                        _video.gameObject.SetActive(true);
                        DataManager.Instance.RunCoroutine(_video.PlayVideo(UnityEngine.Video.VideoSource.Url, path, enableControls: true, callback: () => {
                            if(currentRequestCounter == _totalRequestCounter) {
                                callback();
                            }
                        }));
                    } else {
                        // On failure the callback is never called, so only the LoadMedia timeout
                        // renders the popup.
                        Debug.LogError($"Error downloading video '{URL}' from CDN");
                    }
                }, false);
                break;
        }
    }

    private enum PopupSize {
        Small,
        Big,
    }

    /// <summary>
    /// Case-insensitive; any value other than "small", null included, gives Big.
    /// </summary>
    private PopupSize GetPopupSize(string size) {
        size = size != null ? size.ToLower() : "";
        if(size == "small") {
            return PopupSize.Small;
        } else {
            return PopupSize.Big;
        }
    }

    private enum MediaRenderMethod {
        Center,
        Top,
        Bottom,
        Fit,
    }

    /// <summary>
    /// Case-insensitive; null and unknown values give Center.
    /// </summary>
    private MediaRenderMethod GetMediaRenderMethod(string method) {
        method = method != null ? method.ToLower() : "";
        if(method == "top") {
            return MediaRenderMethod.Top;
        } else if(method == "bottom") {
            return MediaRenderMethod.Bottom;
        } else if(method == "fit") {
            return MediaRenderMethod.Fit;
        } else {
            return MediaRenderMethod.Center;
        }
    }

    /// <summary>
    /// Trimmed and case-insensitive; every option is top-aligned, differing only horizontally.
    /// </summary>
    private void SetTextAlignment(TextMeshProUGUI textMeshPro, string alignment) {
        alignment = alignment != null ? alignment.Trim().ToLower() : "";
        if (alignment == "left") {
            textMeshPro.alignment = TextAlignmentOptions.TopLeft;
        } else if (alignment == "center") {
            textMeshPro.alignment = TextAlignmentOptions.Top;
        } else if (alignment == "right") {
            textMeshPro.alignment = TextAlignmentOptions.TopRight;
        }
    }

    private void SetButtonStyle(HoverStyling hoverStyling, string style) {
        // Exact, case-sensitive match; any other value, null included, uses the normal colors.
        if(style == "outline") {
            // Only the first graphic in the transition list gets the new colors.
            hoverStyling.GraphicsToTransition[0].colors = _outlineColors;
        } else {
            hoverStyling.GraphicsToTransition[0].colors = _normalColors;
        }
        // Applies the new color block at once instead of waiting for the next hover change.
        hoverStyling.ForceRetransition();
    }

    /// <summary>
    /// Changes only the canvas group alpha.
    /// </summary>
    public void ShowPopup(bool isShow) {
        _canvasGroup.alpha = isShow ? 1 : 0;
    }
}

}
