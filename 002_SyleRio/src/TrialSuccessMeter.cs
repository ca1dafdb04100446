/*
 * Shows how many of a spider's trials succeeded as a count, a rounded percentage and a slider
 * whose fill sprite changes once every trial succeeded. Init is the only entry point and can be
 * called repeatedly; it looks up the slider's fill Image once and caches it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TrialSuccessMeter : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] TMP_Text _value;
    [SerializeField] TMP_Text _percentage;
    [SerializeField] Slider _slider;

    [Header("Sprites")]
    [SerializeField] Sprite _incompleteFillSprite;
    [SerializeField] float _incompleteFillPPU;
    [SerializeField] Sprite _completeFill;
    [SerializeField] float _completeFillPPU;

    [Header("Settings")]
    [SerializeField] float _minPercentThreshold = 0.2f;
    [SerializeField] float _maxPercentThreshold = 0.8f;

    private Image _fillImage;

    public void Init(SpiderInfo spiderInfo, int totalTrials)
    {
        // Zero trials would divide by zero, so the meter is left unchanged.
        if (totalTrials == 0)
        {
            return;
        }

        if (_fillImage == null)
        {
            _fillImage = _slider.fillRect.GetComponent<Image>();
        }

        // Low, Threshold and High counts all count as successes. Example: 3+2+1 = 6 of 10 gives
        // 0.6, shown as "60%".
        int successfulTrials = spiderInfo.Low + spiderInfo.Threshold + spiderInfo.High;
        float completionPercentage = (float)successfulTrials / (float)totalTrials;

        _value.text = successfulTrials.ToString();
        _percentage.text = (completionPercentage * 100).ToDecimalFormat(0) + "%";

        if (completionPercentage >= 1)
        {
            _slider.value = 1;
            _fillImage.sprite = _completeFill;
            _fillImage.pixelsPerUnitMultiplier = _completeFillPPU;
        }
        else
        {
            _fillImage.sprite = _incompleteFillSprite;
            _fillImage.pixelsPerUnitMultiplier = _incompleteFillPPU;
            // Exactly 0 falls through to the last branch and shows an empty bar.
            if (completionPercentage > 0 && completionPercentage < _minPercentThreshold)
            {
                _slider.value = _minPercentThreshold;
            }
            else if (completionPercentage > _maxPercentThreshold)
            {
                _slider.value = _maxPercentThreshold;
            }
            else
            {
                _slider.value = completionPercentage;
            }
        }
    }
}
