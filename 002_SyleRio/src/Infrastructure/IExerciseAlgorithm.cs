/// <summary>
/// A speed and score routine of an exercise (Adaptive, AdaptiveMini, Fixed, Overload, Stamina,
/// Sustain). ExerciseAlgorithmFactory keeps one registered instance per name and hands out the
/// fresh copies that CreateExerciseAlgorithm makes.
/// </summary>
public interface IExerciseAlgorithm
{
    IExerciseAlgorithm CreateExerciseAlgorithm();
    float CalculateScore();
    float CalculateSpeed();
    void HandleHint(float hintSpeed);
    float CalculateSustainScore();
}
