/*
 * Rotates each gauge step by an equal negative share of the start-to-end span, laying the steps
 * around an arc.
 */
using UnityEngine;

public class RadialChartGauge : ChartGauge
{
    [SerializeField] float _startRotation;
    [SerializeField] float _endRotation     = 270f;
    
    protected override void SetupStep(GaugeStep step, int index)
    {
        base.SetupStep(step, index);
        
        step.SetRotation(-index * ((_endRotation - _startRotation) / _numberOfSteps));
    }
}
