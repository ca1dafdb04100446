/*
 * Runs a distraction task on top of the base dual-task trial flow. Setup filters the configured
 * distraction types by an exclusion list. Each trial's StartTrial then schedules a fixed number of
 * exposures at random times spread over the trial. Each exposure is logged to the trial record and
 * starts one of three animations: recoloring a random selection of targets, flashing halos, or a
 * cube blink delegated to the blinking effect. EndTrial stores the record, and GetSessionResult
 * derives session totals from the stored trials and caches them.
 */
using System;
using UnityEngine;
using UnityEngine.Video;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

/// <summary>
/// Logic for `Time to Blink!` distraction test
/// </summary>
public class DistractionTest : DualTaskTest
{
    [Header("Settings", order = 0)]
    [SerializeField] private float _distractionDuration = 0.5f;

    [SerializeField] private float _minDelayDuration = 0.75f;

    [Header("Setup")]
    [SerializeField] private BlinkingEffect _blinkingEffect;

    [SerializeField] private DistractionType _distractionType;

    /// <summary>
    /// Pairs a target with the color it had when a color blink began, so SetTargetColorProgress can
    /// interpolate from it and return to it at progress 0.
    /// </summary>
    [Serializable]
    private class BlinkingTargets
    {
        public Target Target;

        public Color InitialColor;
    }

    [Header("Target", order = 0)]
    [SerializeField] private Color _targetInitialColor = new (0, 0, 0);

    [SerializeField] private Color _targetFinalColor = new (1, 1, 1);

    [Header("Halo", order = 0)]
    [SerializeField] private Color _haloInitialColor = new (0, 0, 0);

    [SerializeField] private Color _haloFinalColor = new (1, 1, 1);

    /// <summary>
    /// Created once in Setup; ShowDistraction appends exposures to it and GenerateTrialData fills
    /// its summary fields.
    /// </summary>
    private DistractionResultsTrialData _currentTrialData = null;

    /// <summary>
    /// One entry per EndTrial call; only its count is used, for the session's total exposures.
    /// </summary>
    private List<DistractionResultsTrialData> _allTrialData = new ();

    private int _exposuresPerTrial;

    private string _mode;

    private List<DistractionTypeData> _distractionTypes;

    private Target[] _targets;

    private BlinkingTargets[] _blinkingTargets;

    private int _numberOfTargets;

    private DistractionResultsSessionData _sessionData = null;

    /// <summary>
    /// Holds only the most recently started animation, which Unload stops.
    /// </summary>
    private Coroutine _distractionCoroutine;

    /// <summary>
    /// Setup task parameter based on setting.json file
    /// </summary>
    /// <param name="exposures"> number of exposure per trial </param>
    /// <param name="mode"> distraction animation mode </param>
    /// <param name="exclude"> distraction type to exclude from test </param>
    /// <param name="targets"> constellation targets </param>
    /// <param name="numberOfTargets"> total number of targets </param>
    public void Setup(int exposures, string mode, string exclude, float trialDuration, Target[] targets, int numberOfTargets)
    {
        _currentTrialData = new DistractionResultsTrialData();
        _exposuresPerTrial = exposures;
        _mode = mode;
        _targets = targets;
        _numberOfTargets = numberOfTargets;
        _blinkingTargets = new BlinkingTargets[_numberOfTargets];

        _distractionTypes = new List<DistractionTypeData>();
        // Keys are compared exactly after splitting on commas, so spaces around commas stay part
        // of the keys; the random picks in StartTrial and Autoplay index the remaining list, so at
        // least one type must survive exclusion.
        List<string> excludedTypes = exclude.Split(',').ToList();
        foreach (var item in _distractionType.Data)
        {
            if (!excludedTypes.Contains(item.Key))
            {
                _distractionTypes.Add(item);
            }
        }

        base.Setup(trialDuration);
    }

    /// <summary>
    /// Unload the test and stop the running distraction.
    /// </summary>
    public override void Unload()
    {
        if (!gameObject.activeSelf)
            return;
        base.Unload();

        if (_distractionCoroutine != null)
        {
            StopCoroutine(_distractionCoroutine);
        }
    }

    /// <summary>
    /// Executes trial logic
    /// - Algorithmically spread the available exposures across the trial duration
    /// </summary>
    protected override IEnumerator StartTrial()
    {
        yield return base.StartTrial();

        // Autoplay exposures come from the Autoplay override, so no schedule is built here.
        if (_executeProtocol.IsAutoplay)
            yield break;

        // Every delay and type is drawn before the first wait, so the wall material is chosen once
        // for the whole trial.
        List<float> delays = new();
        List<string> distractionTypes = new();
        bool isRequireTransparentWall = false;
        for (int i = 0; i < _exposuresPerTrial; i++)
        {
            // The trial is split into equal slots of _trialDuration / _exposuresPerTrial; the
            // offset inside a slot runs from _minDelayDuration up to the slot length minus the
            // distraction length, so each animation ends within its slot.
            float randomDelay = UnityEngine.Random.Range(_minDelayDuration, _trialDuration / (_exposuresPerTrial) - _distractionDuration);
            if ( i != 0)
            {
                // Waits run back to back, so the earlier delays, which sum to the previous start
                // time, are subtracted. Example: 10 s trial, 2 exposures, 5 s slots, offsets 2 and
                // 1 give delays 2 and 5 + 1 - 2 = 4, so exposures start at 2 s and 6 s.
                randomDelay += (_trialDuration / (_exposuresPerTrial)) * i - delays.Aggregate(0f, (acc, x) => acc + x);
            }
            delays.Add(randomDelay);

            DistractionTypeData distractionType = _distractionTypes[UnityEngine.Random.Range(0, _distractionTypes.Count)];
            distractionTypes.Add(distractionType.Key);

            if (distractionType.IsRequireTransparentWalls)
            {
                isRequireTransparentWall = true;
            }
        }

        if (_executeProtocol.IsToggleTransparentWalls)
        {
            _executeProtocol.SwitchToTransparentWallMaterial(isRequireTransparentWall);
        }

        for (int i = 0; i < _exposuresPerTrial; i++)
        {
            // ShowDistraction only starts a coroutine, so the next wait begins while the animation
            // is still running.
            yield return new WaitForSeconds(delays[i]);

            ShowDistraction(distractionTypes[i]);
        }
    }

    /// <summary>
    /// Generate trial result
    /// </summary>
    public override void EndTrial()
    {
        base.EndTrial();
        _allTrialData.Add(GenerateTrialData());
    }

    /// <summary>
    /// Run autoplay logic.
    /// </summary>
    protected override void Autoplay()
    {
        // Picks one random type per call; nothing is logged because ShowDistraction skips logging
        // during autoplay.
        ShowDistraction(_distractionTypes[UnityEngine.Random.Range(0, _distractionTypes.Count)].Key);
    }

    private DistractionResultsTrialData GenerateTrialData()
    {
        _currentTrialData.iTotalExposures = _exposuresPerTrial;
        _currentTrialData.sMode = _mode;
        // The keys of the types this trial could show, e.g. "target_color,target_highlight".
        _currentTrialData.sTypes = string.Join(',', _distractionTypes.Select(t => t.Key));
        return _currentTrialData;
    }

    /// <summary>
    /// Get trial result
    /// </summary>
    /// <returns>DistractionResultsTrialData</returns>
    public DistractionResultsTrialData GetTrialResult()
    {
        return _currentTrialData;
    }

    /// <summary>
    /// Get session result
    /// </summary>
    /// <param name="isForceCompute">Flag to force computation, even if the session data is already computed for this instance</param>
    /// <returns>DistractionResultsSessionData</returns>
    public DistractionResultsSessionData GetSessionResult(bool isForceCompute = false)
    {
        // The cached result is returned unless forced, so trials ended after the first call are
        // counted only on a forced recompute.
        if (_sessionData != null && !isForceCompute)
        {
            return _sessionData;
        }

        _sessionData = new DistractionResultsSessionData();
        _sessionData.iExposuresPerTrials = _exposuresPerTrial;
        // Counts each stored trial as having the full exposure count, e.g. 3 trials of 4 exposures
        // give 12.
        _sessionData.iTotalExposures = _allTrialData.Count * _exposuresPerTrial;
        return _sessionData;
    }

    /// <summary>
    /// Show Distraction based on the type.
    /// </summary>
    /// <param name="sType"></param>
    private void ShowDistraction(string sType)
    {
        if (!_executeProtocol.IsAutoplay)
        {
            _currentTrialData.Data.Add(new DistractionTrialData()
            {
                sType = sType
            });
        }

        // A mode of "pulse" makes the animation fade; any other mode switches abruptly. An
        // unrecognized type is still logged but shows nothing.
        if (sType == "target_color")
        {
            _distractionCoroutine = StartCoroutine(BlinkTarget(_mode == "pulse", _distractionDuration));
        }
        else if (sType == "target_highlight")
        {
            _distractionCoroutine = StartCoroutine(BlinkTargetHalo(_mode == "pulse", _distractionDuration));
        }
        else if (sType == "cube_highlight")
        {
            _distractionCoroutine = StartCoroutine(_blinkingEffect.BlinkCube( _mode == "pulse", _distractionDuration));
        }
    }

    private IEnumerator BlinkTarget(bool isFade, float duration)
    {
        // Shuffles the targets by random GUID keys, keeps the first _numberOfTargets, and stores
        // each one's current color for the restore at the end.
        Target[] targetsToBlink = _targets.OrderBy(a => Guid.NewGuid()).Take(_numberOfTargets).ToArray();
        for (int i = 0; i < targetsToBlink.Length; i++)
        { 
            _blinkingTargets[i] = new BlinkingTargets()
            {
                Target = targetsToBlink[i],
                InitialColor = targetsToBlink[i].GetColor()
            };
        }

        float timer = 0;
        // Each half lasts duration / 2, e.g. 0.25 s for the default 0.5 s; without fading the loop
        // only waits, and the color jumps when the half ends.
        while (timer <= duration / 2)
        {
            timer += Time.deltaTime;
            if (isFade)
            {
                SetTargetColorProgress(timer / (duration / 2));
            }
            yield return null;
        }

        // Sets the exact half-way color, which the non-fading mode never applied inside the loop.
        SetTargetColorProgress(1);

        timer = 0;
        while (timer <= duration / 2)
        {
            timer += Time.deltaTime;
            if (isFade)
            {
                SetTargetColorProgress(1 - (timer / (duration / 2)));
            }
            yield return null;
        }

        SetTargetColorProgress(0);
    }

    private IEnumerator BlinkTargetHalo(bool isFade, float duration)
    {
        // Shows halos on a random subset of targets; the final call with isForce hides every halo.
        SetTargetHaloActive(true, false);
        float timer = 0;
        while (timer <= duration / 2)
        {
            timer += Time.deltaTime;
            if (isFade)
            {
                SetTargetHaloColor(Color.Lerp(_haloInitialColor, _haloFinalColor, timer / (duration / 2)));
            }
            yield return null;
        }

        SetTargetHaloColor(_haloFinalColor);

        timer = 0;
        while (timer <= duration / 2)
        {
            timer += Time.deltaTime;
            if (isFade)
            {
                SetTargetHaloColor(Color.Lerp(_haloFinalColor, _haloInitialColor, timer / (duration / 2)));
            }
            yield return null;
        }

        SetTargetHaloColor(_haloFinalColor);
        SetTargetHaloActive(false, true);
    }

    private void SetTargetColorProgress(float progress)
    {
        foreach (var target in _blinkingTargets)
        {
            target.Target.SetColor(Color.Lerp(target.InitialColor, _targetFinalColor, progress));
        }
    }

    private void SetTargetHaloColor(Color color)
    {
        foreach (var target in _targets)
        {
            target.SetHaloColor(color);
        }
    }

    private void SetTargetHaloActive(bool value, bool isForce)
    {
        bool activeOneTarget = false;
        for (int i = 0; i < _targets.Length; i++)
        {
            // Each target gets a coin flip, since the int Range excludes 2 and yields 0 or 1; the
            // last target is forced on if no earlier one was, so at least one halo shows, and
            // isForce applies the value to all targets.
            if (isForce || UnityEngine.Random.Range(0, 2) == 1 || (!activeOneTarget && i == _targets.Length - 1))
            {
                _targets[i].SetHaloActive(value);
                activeOneTarget = true;
            }
        }
    }
}
