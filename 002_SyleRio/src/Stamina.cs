/*
 * Scores a stamina exercise from the trials and misses supplied on each call. It takes the correct
 * identifications above a baseline of numTargets/8 of all targets, as a share of the targets above
 * that baseline, scales this by speed and adds half the speed. Only the two-argument
 * CalculateScore works; the parameterless one throws.
 */
using System.Collections.Generic;

public class Stamina : IExerciseAlgorithm
{
    private float speed;
    private int numTrials;
    private int numTargets;
    private int numTargetsMissed;
    private Dictionary<int, float> TGMultiplier;

    public Stamina(float speed, int numTargets)
    {
        this.speed = speed;
        this.numTargets = numTargets;
        TGMultiplier = new Dictionary<int, float>();
        // Baseline fractions exist only for 1 to 4 targets; any other count makes the dictionary
        // lookup in GetTargetGuesses throw KeyNotFoundException.
        TGMultiplier.Add(1, .125f);
        TGMultiplier.Add(2, .250f);
        TGMultiplier.Add(3, .375f);
        TGMultiplier.Add(4, .5f);
    }

    public IExerciseAlgorithm CreateExerciseAlgorithm() => new Stamina(speed, numTargets);

    public float CalculateScore()
    {
        throw new System.NotSupportedException();
    }

    public float CalculateScore(int numTrials, int numTargetsMissed)
    {
        this.numTrials = numTrials;
        this.numTargetsMissed = numTargetsMissed;

        return GetOverallScore();
    }

    public float CalculateSpeed() => speed;

    public void HandleHint(float hintSpeed)
    {
    }

    public float CalculateSustainScore()
    {
        return speed;
    }

    private float GetOverallScore()
    {
        // With speed 10, 2 targets, 10 trials and 4 missed: total 20, identified 16, baseline 5,
        // ratio 11/15, so the score is 7.33 + 5 = 12.33.
        return GetSuccessAsSpeed() + (speed / 2);
    }

    private float GetSuccessAsSpeed()
    {
        return speed * (GetTargetRatio() / 100);
    }

    private float GetTargetRatio()
    {
        return (GetTargetSuccesses() / GetTargetsRemaining()) * 100;
    }

    private float GetTargetSuccesses()
    {
        return GetTargetsIdentified() - GetTargetGuesses();
    }

    private float GetTargetsRemaining()
    {
        return GetTotalTargets() - GetTargetGuesses();
    }

    private int GetTargetsIdentified()
    {
        return GetTotalTargets() - numTargetsMissed;
    }

    private float GetTargetGuesses()
    {
        return GetTotalTargets() * TGMultiplier[numTargets];
    }

    private int GetTotalTargets()
    {
        return numTargets * numTrials;
    }
}
