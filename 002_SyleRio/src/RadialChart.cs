/*
 * Draws up to two overlaid radial fills on a background ring and animates each fill from its
 * current amount to a new target. SetFill1 and SetFill2 only record a start, a target and a
 * callback. Update eases each fill with SmoothStep over the same duration and pushes the result to
 * the fill images through UpdateFillDisplay. Fills are scaled by the background's own fill when it
 * is a 360° radial image, and the background is hidden while either fill is full.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Random = System.Random;

public class RadialChart : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] Image _backgroundImage;

    [Header("Fill 1")]
    [SerializeField] RadialChartFill _radialChartFill1;
    [SerializeField] UIGradient _gradient1;
    [Range(0,1)]
    [SerializeField] float _fillAmount1;

    float                       _prevFillAmount1;
    float                       _targetFillAmount1;
    float                       _fillAnimationElapsedTime1;
    Action<float>               _onFill1;
        

    [Header("Fill 2")]
    [SerializeField] RadialChartFill _radialChartFill2;
    [SerializeField] UIGradient _gradient2;
    [Range(0,1)]
    [SerializeField] float _fillAmount2;

    float                       _prevFillAmount2;
    float                       _targetFillAmount2;
    float                       _fillAnimationElapsedTime2;
    Action<float>               _onFill2;

    /// <summary>
    /// Seconds per animation, counted in unscaled time so a zero time scale does not stop it.
    /// </summary>
    [SerializeField] float      _fillAnimationDuration  = 0.8f;
    float                       _gradientWidthScaling   = 1f;
    float                       _maxFill                = 1f;

    private void Awake()
    {
        CalculateGradientWidthScaling();
        CalculateMaxFillValue();
    }

    void OnValidate()
    {
        CalculateGradientWidthScaling();
        CalculateMaxFillValue();
        UpdateFillDisplay();
    }

    private void UpdateFillDisplay()
    {
        if (_radialChartFill1 != null)
        {
            _radialChartFill1.GetComponent<Image>().fillAmount = _fillAmount1 * _maxFill;
            _radialChartFill1.SetRadialFill(_fillAmount1 * _maxFill, _gradient1, _gradientWidthScaling);
        }
        if (_radialChartFill2 != null)
        {
            _radialChartFill2.GetComponent<Image>().fillAmount = _fillAmount2 * _maxFill;
            _radialChartFill2.SetRadialFill(_fillAmount2 * _maxFill, _gradient2, _gradientWidthScaling);
        }

        // Hidden once either fill is exactly 1 and shown again only when neither is, so a full
        // ring covers the background.
        if (_backgroundImage.enabled)
        {
            if (_radialChartFill1 != null && _fillAmount1 == 1 || (_radialChartFill2 != null && _fillAmount2 == 1))
            {
                _backgroundImage.enabled = false;
                return;
            }
        }
        else
        {
            if (_radialChartFill1 == null || _fillAmount1 != 1)
            {
                if (_radialChartFill2 == null || _fillAmount2 != 1)
                {
                    _backgroundImage.enabled = true;
                }
            }
        }
    }

    private void Update()
    {
        bool hasChange = false;
        
        if (_fillAnimationElapsedTime1 < _fillAnimationDuration)
        {
            float n = (_fillAnimationElapsedTime1 / _fillAnimationDuration);
            _fillAmount1 = Mathf.Lerp(_prevFillAmount1, _targetFillAmount1, Mathf.SmoothStep(0f, 1f, n));
            _fillAnimationElapsedTime1 += Time.unscaledDeltaTime;
            // The callback gets linear progress times the target, not the eased amount; e.g.
            // halfway through toward 0.6 it reports 0.3.
            _onFill1?.Invoke(n * _targetFillAmount1);

            hasChange = true;
        }
        else if (_fillAmount1 != _targetFillAmount1)
        {
            _fillAmount1 = _targetFillAmount1;
            _onFill1?.Invoke(_targetFillAmount1);

            hasChange = true;
        }
        
        if (_fillAnimationElapsedTime2 < _fillAnimationDuration)
        {
            float n = (_fillAnimationElapsedTime2 / _fillAnimationDuration);
            _fillAmount2 = Mathf.Lerp(_prevFillAmount2, _targetFillAmount2, Mathf.SmoothStep(0f, 1f, n));
            _fillAnimationElapsedTime2 += Time.unscaledDeltaTime;
            _onFill2?.Invoke(n * _targetFillAmount2);

            hasChange = true;
        }
        else if (_fillAmount2 != _targetFillAmount2)
        {
            _fillAmount2 = _targetFillAmount2;
            _onFill2?.Invoke(_targetFillAmount2);

            hasChange = true;
        }

        if (hasChange)
        {
            UpdateFillDisplay();   
        }
    }
    
    private void CalculateMaxFillValue()
    {
        if (_backgroundImage.type == Image.Type.Filled && _backgroundImage.fillMethod == Image.FillMethod.Radial360)
        {
            // A partly filled 360° background sets the ceiling: with background fill 0.75, an
            // amount of 0.5 draws 0.375.
            _maxFill = _backgroundImage.fillAmount;
        }
    }

    private void CalculateGradientWidthScaling()
    {
        // Evaluates as ((z mod 90) / 45) * sqrt 2 subtracted from 2, giving 2 at 0° and about 0.59
        // at 45°.
        _gradientWidthScaling = 2f - _backgroundImage.transform.localEulerAngles.z % 90f / 45f * Mathf.Sqrt(2f);
    }

    public void SetFill1(float amount, Action<float> onFill = null)
    {
        _targetFillAmount1 = amount;
        // Starting from the displayed amount lets a new call mid-animation continue smoothly
        // instead of jumping.
        _prevFillAmount1   = _fillAmount1;
        
        _fillAnimationElapsedTime1 = 0f;
        _onFill1 = onFill;
    }
    
    public void SetFill2(float amount, Action<float> onFill = null)
    {
        _targetFillAmount2 = amount;
        _prevFillAmount2   = _fillAmount2;
        
        _fillAnimationElapsedTime2 = 0f;
        _onFill2 = onFill;
    }
}
