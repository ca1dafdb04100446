/*
 * Runs onboarding tours, which are sequences of steps shown as popups, new-feature screens,
 * highlights of scene elements, or caller-supplied actions. ShowSequence stores the sequence and
 * callbacks, starts media downloads, and then calls GoToNextStep. LoadStep then picks the UI for
 * each step and runs the fade. The Previous, Next and Close controls and the step circles all move
 * through LoadStep on the single _currentCoroutine. ClosePopup ends the tour. It restores the
 * alert circles, clears the media cache, marks the sequence as seen and calls onClose. A counter
 * keeps downloads from an older sequence from writing into a newer one's arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace SyleRio.Onboarding
{
    public class OnboardingManager : Singleton<OnboardingManager>
    {
        [Header("Setup")]
        [SerializeField] private SequenceStepPopupUI _popup;
        [SerializeField] private SequenceStepPopupUINewFeature _newFeature;
        [SerializeField] private SequenceStepHighlight _highlight;
        [SerializeField] private Graphic _fadeBackground;

        [Header("Step Circle")]
        [SerializeField] private Transform _stepCircleContainer;
        [SerializeField] private GameObject _stepCirclePrefab;

        [Header("Transition")]
        [SerializeField] private float _fadeDuration = 0.1f;

        private CanvasGroup _stepCircleContainerCanvasGroup;
        /// <summary>
        /// The running LoadStep coroutine. Every step change stops it before starting a new one, so
        /// only one step loads at a time.
        /// </summary>
        private Coroutine _currentCoroutine;
        /// <summary>
        /// Wrapped in ShowSequence so that each choice is also recorded per step.
        /// </summary>
        public Action<int>? OnOptionSelect { get; private set; }

        public bool IsSequenceActive { get; private set; }

        public Dictionary<string, OnboardingHighlightTarget> HighlightTargets { get; private set; }
        public OnboardingEvents Events { get; private set; }

        private Sequence _sequence;
        /// <summary>
        /// Incremented by each ShowSequence call. Download callbacks compare it with the value they
        /// captured at start.
        /// </summary>
        private int _sequenceCounter;
        /// <summary>
        /// -1 before the first step. Equal to Steps.Length or greater means the tour is finished.
        /// </summary>
        private int _currentStep;
        private SequenceType _currentSequenceType;

        /// <summary>
        /// Indexed by how many Action steps come before the current one (see GetActionIndex), not
        /// by step index.
        /// </summary>
        Action[] _onActionList;
        private string _mediaCacheDir;

        private string[] _cachedMediaPaths;
        private string[] _cachedBackgroundPaths;
        private bool _isBypassCount;
        /// <summary>
        /// The selected option for each step. It is passed back to the popup, so a revisited step
        /// shows its earlier choice.
        /// </summary>
        private int[] _stepSelectedOptionIndex;

        public Action _onShowPopup;
        public Action<bool> _onClose;
        public Action<OnboardingEvents> _onPrimaryButtonClick;
        public Action<OnboardingEvents> _onSecondaryButtonClick;

        public class OnboardingEvents
        {
            public Action? GoToPreviousStep;
            public Action? GoToNextStep;
            public Action? ClosePopup;
        }

        public List<StepCircle> _stepCircles;

        public enum SequenceType
        {
            Popup,
            NewFeature,
            Highlight,
            Action,
            None
        }

        /// <summary>
        /// The order matters here. Targets must be collected before ClosePopup, because ClosePopup
        /// iterates HighlightTargets. ClosePopup runs with no sequence, so it only resets the UI
        /// and the fade.
        /// </summary>
        public void Start()
        {
            _stepCircleContainerCanvasGroup = _stepCircleContainer.GetComponent<CanvasGroup>();
            _mediaCacheDir = Application.persistentDataPath + "/Media/Onboarding/";
            _currentSequenceType = SequenceType.None;
            SearchForHighlightTargets();
            ClosePopup();

            Events = new OnboardingEvents()
            {
                GoToPreviousStep = GoToPreviousStep,
                GoToNextStep = GoToNextStep,
                ClosePopup = ClosePopup
            };

        }

        void SearchForHighlightTargets()
        {
            HighlightTargets = new Dictionary<string, OnboardingHighlightTarget>();

            foreach (OnboardingHighlightTarget highlightTarget in FindObjectsOfType<OnboardingHighlightTarget>(true))
            {
                // Dictionary.Add throws on a duplicate or null Id, so each target's Id must be
                // unique. Inactive objects are included because of the true argument.
                HighlightTargets.Add(highlightTarget.Id, highlightTarget);
            }
        }

        /// <summary>
        /// Waits until no onboarding calls are running, then makes sure the step's target is known
        /// before handing it to _highlight.
        /// </summary>
        public IEnumerator ShowHighlight(string sequenceId, SequenceStep step, bool isShowDirectly, bool isBypassCount, Action onShowPopup = null)
        {
            yield return new WaitUntil(() => EventSequenceManager.RunningOnboardingCalls == 0);

            // A destroyed Unity object compares equal to null, so a stale entry also triggers a
            // rescan. After the rescan only presence is checked, and a missing Id ends the
            // coroutine without showing anything.
            if (!HighlightTargets.ContainsKey(step.HighlightId) || HighlightTargets[step.HighlightId] == null)
            {
                SearchForHighlightTargets();

                if (!HighlightTargets.ContainsKey(step.HighlightId))
                    yield break;
            }

            _highlight.ShowHighlight(
                onboardingManager: this,
                sequenceId: sequenceId,
                sequenceStep: step,
                isShowDirectly: isShowDirectly,
                isBypassCount: isBypassCount,
                onShowPopup: onShowPopup,
                _fadeDuration
            );
        }

        /// <summary>
        /// Shows a custom highlight on the first step's target. Its callback starts the full
        /// sequence with the same arguments.
        /// </summary>
        public IEnumerator ShowHighlightPopup(
            Sequence sequence,
            bool isBypassCount = false,
            Action onShowPopup = null,
            Action<bool> onClose = null,
            Action<OnboardingEvents> onPrimaryButtonClick = null,
            Action<OnboardingEvents> onSecondaryButtonClick = null,
            Action<int> onOptionSelect = null,
            params Action[] onActionList
        )
        {
            yield return new WaitUntil(() => EventSequenceManager.RunningOnboardingCalls == 0);

            // Throws if Steps is empty. Only step 0's HighlightId is used here.
            SequenceStep step = sequence.Steps[0];

            if (!HighlightTargets.ContainsKey(step.HighlightId) || HighlightTargets[step.HighlightId] == null)
            {
                SearchForHighlightTargets();

                if (!HighlightTargets.ContainsKey(step.HighlightId))
                    yield break;
            }

            _highlight.ShowHighlightCustom(onboardingManager: this, sequenceId: sequence.Instance, highlightId: step.HighlightId, () =>
            {
                StartCoroutine(ShowSequence(
                    sequence: sequence,
                    isBypassCount: isBypassCount,
                    onShowPopup: onShowPopup,
                    onClose: onClose,
                    onPrimaryButtonClick: onPrimaryButtonClick,
                    onSecondaryButtonClick: onSecondaryButtonClick,
                    onOptionSelect: onOptionSelect,
                    onActionList: onActionList
                ));
            }, _fadeDuration);
        }

        /// <summary>
        /// Resets all per-sequence state, starts downloads, waits for running onboarding calls,
        /// hides alert circles, and then loads step 0.
        /// </summary>
        public IEnumerator ShowSequence(
            Sequence sequence,
            bool isBypassCount = false,
            Action onShowPopup = null,
            Action<bool> onClose = null,
            Action<OnboardingEvents> onPrimaryButtonClick = null,
            Action<OnboardingEvents> onSecondaryButtonClick = null,
            Action<int> onOptionSelect = null,
            params Action[] onActionList
            )
        {
            // Set before anything else, so SetAlertCircle keeps target buttons hidden for the rest
            // of the tour.
            IsSequenceActive = true;

            // Incremented before FetchAndCacheAllMediaForSteps captures it, so callbacks from an
            // earlier sequence stop matching and are dropped.
            _sequenceCounter++;

            _fadeBackground.gameObject.SetActive(true);
            // Zero duration sets the alpha to 0 at once. The background is active but invisible
            // until SetPopupFadeActive fades it in.
            _fadeBackground.CrossFadeAlpha(0, 0, true);

            _sequence = sequence;

            // Builds one circle per step, but only for sequences of 2 or more steps.
            SetStepCircles(sequence.Steps.Length, sequence.IsDisableStepNavigation);

            _isBypassCount = isBypassCount;
            _onShowPopup = onShowPopup;
            _onClose = onClose;
            _onPrimaryButtonClick = onPrimaryButtonClick;
            _onSecondaryButtonClick = onSecondaryButtonClick;
            _onActionList = onActionList;
            _stepSelectedOptionIndex = new int[_sequence.Steps.Length];

            // Records the choice against _currentStep at the moment of the call, then forwards it
            // to the caller's callback.
            OnOptionSelect = index =>
            {
                _stepSelectedOptionIndex[_currentStep] = index;
                onOptionSelect?.Invoke(index);
            };

            // -1 makes the GoToNextStep call below load step 0.
            _currentStep = -1;

            // These arrays must exist before downloads start, because the callbacks write into
            // them by step index.
            _cachedMediaPaths = new string[_sequence.Steps.Length];
            _cachedBackgroundPaths = new string[_sequence.Steps.Length];

            FetchAndCacheAllMediaForSteps(_sequence.Steps);

            yield return new WaitUntil(() => EventSequenceManager.RunningOnboardingCalls == 0);
            
            foreach (var keyValuePair in HighlightTargets)
            {
                keyValuePair.Value.SetAlertCircle(false);
            }

            _onShowPopup?.Invoke();
            // Must run after _onShowPopup, so the first step loads once the caller has reacted.
            GoToNextStep();
        }

        public void GoToNextStep()
        {
            if (_currentCoroutine != null)
            {
                StopCoroutine(_currentCoroutine);
            }

            _currentCoroutine = StartCoroutine(LoadStep(_currentStep + 1));
        }

        public void GoToPreviousStep()
        {
            if (_currentCoroutine != null)
            {
                StopCoroutine(_currentCoroutine);
            }

            _currentCoroutine = StartCoroutine(LoadStep(_currentStep - 1));
        }

        /// <summary>
        /// Loads one step by index. An index at or past the end closes the tour. Re-requesting the
        /// current index, or loading with no sequence, does nothing.
        /// </summary>
        public IEnumerator LoadStep(int step)
        {
            if (_sequence == null || _currentStep == step)
                yield break;

            _currentStep = step;
            if (_currentStep >= _sequence.Steps.Length)
            {
                ClosePopup();
                yield break;
            }

            // For example, in a 3-step sequence, step 0 has only Next, step 1 has both buttons,
            // and step 2 has only Previous.
            bool isPreviousButtonEnabled = _currentStep > 0;

            bool isNextButtonEnabled = _currentStep < (_sequence.Steps.Length - 1);

            // The type string is matched ignoring case. Unknown strings become None and are
            // skipped by the final else.
            SequenceType sequenceType = GetSequenceStepType(_sequence.Steps[_currentStep].Type);

            if (sequenceType == SequenceType.Popup)
            {
                // ShowPopup runs only when the popup is not already visible, so moving between
                // popup steps does not replay its opening.
                if (!_popup.gameObject.activeInHierarchy)
                {
                    _popup.ShowPopup(false);
                }

                _popup.gameObject.SetActive(true);
                _newFeature.gameObject.SetActive(false);

                if (_sequence.Steps[_currentStep].IsDisableArrows)
                {
                    isPreviousButtonEnabled = false;
                    isNextButtonEnabled = false;
                }

                // Deactivates every circle, then passes the current one to the popup, which
                // controls its display.
                for (int i = 0; i < _stepCircles.Count; i++)
                {
                    _stepCircles[i].SetActive(false, _fadeDuration);
                }

                // Null when there are fewer circles than steps. For example, a 1-step sequence has
                // 0 circles, so step 0 gets null.
                StepCircle stepCircle = (_stepCircles.Count <= _currentStep) ? null : _stepCircles[_currentStep];

                if (!string.IsNullOrWhiteSpace(_sequence.Steps[_currentStep].MediaURL))
                {
                    // Completes because CacheMediaForStep calls back even after a failed download.
                    yield return new WaitUntil(() => !string.IsNullOrWhiteSpace(_cachedMediaPaths[_currentStep]));
                }

                _popup
                    .Init(this, _sequence.Steps[_currentStep], MediaSource.Local, _cachedMediaPaths[_currentStep], stepCircle, isPreviousButtonEnabled, isNextButtonEnabled, _onPrimaryButtonClick, _onSecondaryButtonClick, _fadeDuration, _stepSelectedOptionIndex[_currentStep]);
            }
            else if (sequenceType == SequenceType.NewFeature)
            {
                _popup.gameObject.SetActive(false);

                if (!string.IsNullOrWhiteSpace(_sequence.Steps[_currentStep].MediaURL))
                {
                    yield return new WaitUntil(() => !string.IsNullOrWhiteSpace(_cachedMediaPaths[_currentStep]));
                }

                // A new-feature step waits for both its media and its background before Init.
                if (!string.IsNullOrWhiteSpace(_sequence.Steps[_currentStep].BackgroundURL))
                {
                    yield return new WaitUntil(() => !string.IsNullOrWhiteSpace(_cachedBackgroundPaths[_currentStep]));
                }

                _newFeature.gameObject.SetActive(true);
                _newFeature
                    .Init(this, _sequence.Steps[_currentStep], MediaSource.Local, _cachedMediaPaths[_currentStep], _cachedBackgroundPaths[_currentStep], _fadeDuration);
            }
            else if (sequenceType == SequenceType.Action)
            {
                _popup.gameObject.SetActive(false);
                _newFeature.gameObject.SetActive(false);
                _highlight.gameObject.SetActive(false);

                // For example, with steps [Popup, Action, Highlight, Action], step 3 has one
                // earlier Action, so it runs _onActionList[1].
                int actionIndex = GetActionIndex();
                // If no action is supplied for this index, the step is skipped. If an action is
                // invoked, the tour stays here until something calls GoToNextStep,
                // GoToPreviousStep or ClosePopup.
                if(_onActionList.Length > actionIndex && _onActionList[actionIndex] != null)
                    _onActionList[actionIndex].Invoke();
                else
                    GoToNextStep();
            }
            else if (sequenceType == SequenceType.Highlight)
            {
                _popup.gameObject.SetActive(false);
                _newFeature.gameObject.SetActive(false);

                // A separate coroutine, so it waits for onboarding calls without holding up this
                // one. It always shows directly and never bypasses the seen count.
                StartCoroutine(ShowHighlight(_sequence.Instance, _sequence.Steps[_currentStep], true, false, onShowPopup: null));
            }
            else
            {
                GoToNextStep();
            }

            // An action or skipped step that has already moved on, or closed the tour, leaves the
            // opening and the fade to the step it loaded.
            if (_sequence == null || _currentStep != step)
                yield break;

            AnalyticsManager.LogOnboarding(new AnalyticsEvents.OnboardingEvent()
            {
                Trigger = _sequence.Instance,
                Action = "Open",
                Step = _currentStep
            });

            // The fade runs only when the step type changes, so consecutive popup steps keep the
            // background steady. It fades in for Popup and NewFeature and out otherwise. The
            // GameObject is turned off after fading out only when switching to an Action.
            if (sequenceType != _currentSequenceType)
            {
                _currentSequenceType = sequenceType;

                StartCoroutine(SetPopupFadeActive(
                    isActive: sequenceType == SequenceType.Popup || sequenceType == SequenceType.NewFeature,
                    isChangeGO: sequenceType == SequenceType.Action
                ));
            }

        }

        /// <summary>
        /// Ends the tour. It can also be called with no sequence, as in Start, which only resets
        /// the UI.
        /// </summary>
        public void ClosePopup()
        {
            IsSequenceActive = false;

            // Runs after IsSequenceActive becomes false, so targets that are still active show
            // their buttons again.
            foreach (KeyValuePair<string, OnboardingHighlightTarget> keyValuePair in HighlightTargets)
            {
                keyValuePair.Value.SetAlertCircle(true);
            }

            _popup.gameObject.SetActive(false);
            _newFeature.gameObject.SetActive(false);

            // Popup-style steps fade the background out and then disable it. Other steps clear it
            // at once.
            if (_currentSequenceType == SequenceType.Popup || _currentSequenceType == SequenceType.NewFeature)
            {
                StartCoroutine(SetPopupFadeActive(false, true));
            }
            else
            {
                _fadeBackground.CrossFadeAlpha(0, 0, true);
                _fadeBackground.gameObject.SetActive(false);
            }

            // Deletes every downloaded file, so the next sequence downloads its media again.
            ClearOnboardingCache();

            _currentSequenceType = SequenceType.None;

            if (_sequence != null)
            {
                // A sequence started with isBypassCount is not marked as seen, so it can show
                // again.
                if (!_isBypassCount)
                {
                    StartCoroutine(DataEditManager.Instance.SetOnboardingSequenceAsSeen(_sequence.Instance));
                }

                AnalyticsManager.LogOnboarding(new AnalyticsEvents.OnboardingEvent()
                {
                    Trigger = _sequence.Instance,
                    Action = "Close",
                    Step = _currentStep
                });

                // Cleared before onClose, so LoadStep exits early if it runs afterward, and a
                // repeated ClosePopup does not log or call back again.
                _sequence = null;

                _onClose?.Invoke(true);
            }
        }

        void SetStepCircles(int nbOfCircles, bool isDisableStepNavigation)
        {
            // Disabling navigation makes the circles non-interactive and transparent to clicks,
            // while they still show progress.
            _stepCircleContainerCanvasGroup.interactable = !isDisableStepNavigation;
            _stepCircleContainerCanvasGroup.blocksRaycasts = !isDisableStepNavigation;

            _stepCircleContainer.ClearAllChildren();
            _stepCircles = new List<StepCircle>();
            if (nbOfCircles > 1)
            {
                for (int i = 0; i < nbOfCircles; i++)
                {
                    StepCircle stepCircle = Instantiate(_stepCirclePrefab, _stepCircleContainer).GetComponent<StepCircle>();
                    // Clicking a circle jumps straight to its index, using the same
                    // stop-and-restart pattern as GoToNextStep.
                    stepCircle.Init(index: i, (value) =>
                    {
                        if (_currentCoroutine != null)
                        {
                            StopCoroutine(_currentCoroutine);
                        }

                        _currentCoroutine = StartCoroutine(LoadStep(value));
                    });

                    _stepCircles.Add(stepCircle);
                }
            }

            // Called even when no circles were created.
            Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(_stepCircleContainer);
        }

        SequenceType GetSequenceStepType(string type)
        {
            type = type.ToLower();
            if (type == "popup")
                return SequenceType.Popup;
            else if (type == "new feature")
                return SequenceType.NewFeature;
            else if (type == "highlight")
                return SequenceType.Highlight;
            else if (type == "action")
                return SequenceType.Action;

            return SequenceType.None;
        }

        /// <summary>
        /// Starts one download per media URL and one per background URL, from stepsToSkip onward.
        /// Each result lands in the path array at its step index.
        /// </summary>
        public void FetchAndCacheAllMediaForSteps(SequenceStep[] steps, int stepsToSkip = 0)
        {
            // Captured once, so a later ShowSequence makes these callbacks do nothing.
            int currentSequenceCounter = _sequenceCounter;
            for (int i = stepsToSkip; i < steps.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(steps[i].MediaURL))
                {
                    StartCoroutine(CacheMediaForStep(steps[i].MediaURL, i, (index, path) =>
                    {
                        if (currentSequenceCounter == _sequenceCounter)
                        {
                            _cachedMediaPaths[index] = path;
                        }
                    }));
                }

                if (!string.IsNullOrWhiteSpace(steps[i].BackgroundURL))
                {
                    StartCoroutine(CacheMediaForStep(steps[i].BackgroundURL, i, (index, path) =>
                    {
                        if (currentSequenceCounter == _sequenceCounter)
                        {
                            _cachedBackgroundPaths[index] = path;
                        }
                    }));
                }
            }
        }

        private IEnumerator CacheMediaForStep(string url, int stepIndex, Action<int, string> callback)
        {
            // The cache path uses only the URL's file name, so URLs with the same file name share
            // one cached file.
            string fileName = Path.GetFileName(url);
            string filePath = Path.Combine(_mediaCacheDir, fileName);

            // A failed download calls back too, so its step still shows (without the media, once
            // the popup's load timeout passes) instead of waiting for good.
            yield return MediaHelper.CacheMedia(url, filePath, null);
            callback(stepIndex, filePath);
        }

        private void ClearOnboardingCache()
        {
            if (Directory.Exists(_mediaCacheDir))
            {
                var directoryInfo = new DirectoryInfo(_mediaCacheDir);

                // Removes the files in the directory but leaves subdirectories in place.
                foreach (var file in directoryInfo.GetFiles())
                {
                    file.Delete();
                }
            }
        }

        /// <summary>
        /// Zero-duration CrossFadeAlpha sets the starting alpha at once, and the second call
        /// animates to the target.
        /// </summary>
        IEnumerator SetPopupFadeActive(bool isActive, bool isChangeGO = false)
        {
            _fadeBackground.gameObject.SetActive(true); //should remain true, even if its the popup UI being disabled afterwards need to fade

            if (isActive)
            {
                _fadeBackground.CrossFadeAlpha(0f, 0, true);
                _fadeBackground.CrossFadeAlpha(1f, _fadeDuration, true);
            }
            else
            {
                _fadeBackground.CrossFadeAlpha(1, 0, true);
                _fadeBackground.CrossFadeAlpha(0, _fadeDuration, true);
            }

            if (isChangeGO)
            {
                // Realtime wait, so the fade still completes while Time.timeScale is 0. Only then
                // is the GameObject set to isActive.
                yield return new WaitForSecondsRealtime(_fadeDuration);
                _fadeBackground.gameObject.SetActive(isActive);
            }
        }

        /// <summary>
        /// Marks the target's linked sequence as seen. It does nothing for an unknown Id or a
        /// target without a SequenceId.
        /// </summary>
        public void AutoCompleteHighlightSequence(string highlightId)
        {
            if (HighlightTargets.ContainsKey(highlightId) && !String.IsNullOrWhiteSpace(HighlightTargets[highlightId].SequenceId))
            {
                StartCoroutine(DataEditManager.Instance.SetOnboardingSequenceAsSeen(HighlightTargets[highlightId].SequenceId));
            }
        }

        /// <summary>
        /// Counts Action steps before _currentStep, giving that Action's position in _onActionList.
        /// </summary>
        int GetActionIndex()
        {
            int actionIndex = 0;

            for (int i = 0; i < _currentStep; i++)
            {
                if(GetSequenceStepType(_sequence.Steps[i].Type) == SequenceType.Action)
                {
                    actionIndex++;
                }
            }

            return actionIndex;
        }
    }
}
