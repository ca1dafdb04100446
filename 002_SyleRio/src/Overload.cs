/*
 * Scores an exercise by how far correct selections exceed a baseline of numTargets/8 of all
 * targets. The baseline is subtracted from both the correct count and the total, the resulting
 * ratio is scaled by speed, and half the speed is added on top. Speed itself is returned
 * unchanged.
 */
using System.Collections.Generic;

public class Overload : IExerciseAlgorithm
{
    private float speed;
    private int numTrials;
    private int numTargets;
    private float totalCorrect;

    private List<int> correctSelectionList;

    public Overload(float speed, int numTrials, int numTargets, List<int> correctSelectionList)
    {
        this.speed = speed;
        this.numTrials = numTrials;
        this.numTargets = numTargets;
        this.correctSelectionList = correctSelectionList;
    }

    public IExerciseAlgorithm CreateExerciseAlgorithm() => new Overload(speed, numTrials, numTargets, correctSelectionList);

    public float CalculateScore()
    {
        // With 4 targets, 10 trials and 30 correct selections: total 40, baseline 20, ratio
        // (30-20)/(40-20) = 0.5, so speed 10 scores 5 + 5 = 10. All 40 correct gives 1.5 times the
        // speed, and exactly the baseline gives half the speed.
        float ratioSpeed = this.targetRatio() * this.speed;
        float halfSpeed = this.speed * 0.5f;

        return ratioSpeed + halfSpeed;
    }

    public float CalculateSpeed()
    {
        return speed;
    }

    //for readibility

    private int totalTargets()
    {
        return this.numTargets * this.numTrials;
    }

    private float targetGuesses()
    {
        return (this.numTargets / 8f) * this.totalTargets();
    }

    private int totalCorrectSelections()
    {
        int result = 0;
        for (int i = 0; i < correctSelectionList.Count; i++)
        {
            result += correctSelectionList[i];
        }

        return result;
    }

    private float targetSuccess()
    {
        float totalCorrectSelections = this.totalCorrectSelections();
        float targetGuesses = this.targetGuesses();

        return totalCorrectSelections - targetGuesses;
    }

    private float remainingTargets()
    {
        float totalTargets = this.totalTargets();
        float targetGuesses = this.targetGuesses();

        return totalTargets - targetGuesses;
    }

    private float targetRatio()
    {
        float targetSuccess = this.targetSuccess();
        float remainingTargets = this.remainingTargets();

        // With 8 targets the baseline equals the total, so the divisor is zero and float division
        // yields infinity or NaN.
        return (targetSuccess / remainingTargets);
    }

    public void HandleHint(float hintSpeed)
    {
    }

    public float CalculateSustainScore()
    {
        return speed;
    }

    /// <summary>
    /// The selection list is left as it is: it stays the list object passed in, which is shared
    /// with any clone.
    /// </summary>
    public void UpdateProperties(float speed, int numTrials, int numTargets)
    {
        this.speed = speed;
        this.numTrials = numTrials;
        this.numTargets = numTargets;
    }
}
