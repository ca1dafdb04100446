/*
 * Two exercise algorithms that hand a shared success list and a starting speed to a staircase
 * helper, StaireCase or StaireCaseMini, and send score, speed and hint requests to it.
 * CalculateScore runs predictLastReversal on the helper before taking its GeometricMean. Cloning
 * builds a fresh helper from this instance's list and speed.
 */
using System.Collections.Generic;

public class Adaptive : IExerciseAlgorithm
{
    private float speed;
    private List<string> successList;
    private StaireCase staireCase;

    private bool isAssessment;

    public Adaptive (ref List<string> successList, ref float speed, bool isAssessment = false)
    {
        this.successList = successList;
        // The speed is copied into the field before the staircase is built, so the field keeps the
        // construction-time value even if the staircase writes through its ref argument.
        this.speed = speed;
        this.isAssessment = isAssessment;

        staireCase = new StaireCase(ref successList, ref speed, isAssessment);

    }

    /// <summary>
    /// The clone shares this same list object, since List is a reference type, but gets its own
    /// copy of the speed.
    /// </summary>
    public IExerciseAlgorithm CreateExerciseAlgorithm() => new Adaptive(ref successList, ref speed, isAssessment);

    public float CalculateScore()
    {
        staireCase.predictLastReversal();
        return staireCase.GeometricMean();
    }

    public float CalculateSpeed() => staireCase.Calculate();

    public void HandleHint(float hintSpeed)
    {
    }

    public float CalculateSustainScore()
    {
        // Returns the speed stored at construction, not a staircase result.
        return speed;
    }
}

public class AdaptiveMini : IExerciseAlgorithm
{
    private float speed;
    private List<string> successList;
    private StaireCaseMini staireCaseMini;

    private bool isAssessment;

    public AdaptiveMini(ref List<string> successList, ref float speed, bool isAssessment = false)
    {
        this.successList = successList;
        this.speed = speed;
        this.isAssessment = isAssessment;

        staireCaseMini = new StaireCaseMini(ref successList, ref speed, isAssessment);

    }

    public IExerciseAlgorithm CreateExerciseAlgorithm() => new AdaptiveMini(ref successList, ref speed, isAssessment);

    public float CalculateScore()
    {
        staireCaseMini.predictLastReversal();
        return staireCaseMini.GeometricMean();
    }

    public float CalculateSpeed() => staireCaseMini.Calculate();

    public void HandleHint(float hintSpeed) => staireCaseMini.handleHint(hintSpeed);

    public float CalculateSustainScore()
    {
        return staireCaseMini.calculateSustainScore();
    }
}
