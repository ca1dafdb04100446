/*
 * Sustain exercise algorithm that builds a non-assessment StaireCase from the shared success list
 * and speed. It forwards hints to it, and both score methods come from its calculateSustainScore.
 */
using System.Collections.Generic;

public class Sustain : IExerciseAlgorithm
{
    private float speed;
    private List<string> successList;
    private StaireCase staireCase;

    public Sustain(ref List<string> successList, ref float speed)
    {
        this.successList = successList;
        this.speed = speed;
        staireCase = new StaireCase(ref successList, ref speed, false);
    }

    public IExerciseAlgorithm CreateExerciseAlgorithm() => new Sustain(ref successList, ref speed);

    public float CalculateScore() => staireCase.calculateSustainScore();

    public void HandleHint(float hintSpeed)
    {
        staireCase.handleHint(hintSpeed);
    }

    /// <summary>
    /// Returns the speed copied at construction, not a staircase value.
    /// </summary>
    public float CalculateSpeed() => speed;

    public float CalculateSustainScore()
    {
        return staireCase.calculateSustainScore();
    }
}
