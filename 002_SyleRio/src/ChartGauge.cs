using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gauge built from a row of step objects that light up in gradient colours, one step at a time,
/// toward a fill amount.
/// </summary>
public class ChartGauge : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] GaugeStep _gaugeStep;
    [SerializeField] Transform _stepContainer;
    [SerializeField] Gradient _meterGradient;
    [SerializeField] float _fillAmount;

    [Header("Meter")]
    [SerializeField] Color                  _meterBaseColor         = new Color(0, 0, 0, 0.2f);
    [SerializeField] protected int          _numberOfSteps          = 25;
    [Range(0f, 1f)]
    [SerializeField] float                  _animationDuration      = 1f;

    List<GaugeStep>                         _steps                  = new List<GaugeStep>();
    int                                     _currentStep;
    int                                     _targetStep;
    int                                     _lastStepShown;
    float                                   _elapsedTimeSinceStart  = 1f;
    bool                                    _playAnimation;
    Action<float, bool>                     _onStep;

    void SetupSteps()
    {
        if (_gaugeStep == null)
        {
            Debug.LogError("Missing GaugeStep");
            return;
        }
        
        _steps.Clear();

        // Steps are rebuilt from scratch on every SetFill; SetFill repaints the steps below the
        // previous fill, and the animation runs from there.
        _stepContainer.ClearAllChildren();

        for (int i = 0; i < _numberOfSteps; i++)
        {
            _steps.Add(Instantiate(_gaugeStep, _stepContainer));
            SetupStep(_steps[_steps.Count - 1], i);
        }
    }
    
    protected virtual void SetupStep(GaugeStep step, int index)
    {
        step.SetColor(_meterBaseColor);
    }

    void Update()
    {
        if (_elapsedTimeSinceStart < 1f)
        {
            // Without animation the time jumps by a full second, so the whole run of steps is
            // painted in one frame.
            _elapsedTimeSinceStart += _playAnimation ? Time.unscaledDeltaTime : 1f;

            bool isRDecrease = _currentStep > _targetStep;
            
            // The lerp always goes from the previous step toward the target; when decreasing, it
            // is kept at or below the last step shown so the loop only moves down, clearing the
            // steps above the target.
            int currentStepOnAnimation = isRDecrease ? Math.Min(_lastStepShown, (int)Mathf.Lerp(_currentStep, _targetStep, Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, _elapsedTimeSinceStart)))) : (int)Mathf.Lerp(_currentStep, _targetStep, Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, _elapsedTimeSinceStart)));
            int step = isRDecrease ? -1 : 1;
            
            for (int i = _lastStepShown; i != currentStepOnAnimation; i += step)
            {
                // Colour position is relative to the target step, so the last lit step reaches the
                // gradient's end whatever the fill.
                if (isRDecrease)
                    _steps[i - 1].SetColor(_meterBaseColor);
                else
                    _steps[i].SetColor(_meterGradient.Evaluate(_targetStep > 0 ? (float)i / (float)_targetStep : 0));
                // Position is passed on a 0..1 scale over all steps, and the flag is true on the
                // frame the animation ends.
                _onStep?.Invoke((float)i / (_numberOfSteps - 1), _elapsedTimeSinceStart >= 1);
            }

            _lastStepShown = currentStepOnAnimation;
        }
    }

    /// <summary>
    /// Sets the value for fill.
    /// </summary>
    public void SetFill(float amount, Action<float, bool> onStep = null, bool isPlayAnimation = true)
    {
        SetupSteps();
        
        // The old fill is read before it is overwritten, so the animation runs from the previous
        // value to the new one.
        _currentStep = Mathf.FloorToInt(_fillAmount * _numberOfSteps); // current step based on current fill amount
        _fillAmount = amount;
        _targetStep = Mathf.FloorToInt(amount * _numberOfSteps); // target step to fill based on target amount

        if (_targetStep > _numberOfSteps)
        {
            _targetStep = _numberOfSteps;
        }

        if (_currentStep > _numberOfSteps)
        {
            _currentStep = _numberOfSteps;
        }

        _onStep = onStep;

        // Capped at the last index; a full gauge of 25 steps starts painting at index 24 rather
        // than past the list.
        _lastStepShown      = Math.Min(_numberOfSteps - 1, _currentStep); // set last step to stop
        _playAnimation      = isPlayAnimation;
        _elapsedTimeSinceStart = 0f;

        for (int i = 0; i < _lastStepShown; i++)
        {
            _steps[i].SetColor(_meterGradient.Evaluate(_targetStep > 0 ? (float)i / (float)_targetStep : 0));
        }
    }
}
