/// <summary>
/// Exercise algorithm with a constant speed: score, speed and sustain score all return the value
/// given at construction, and hints are ignored.
/// </summary>
public class Fixed : IExerciseAlgorithm
{
    private float speed;

    public Fixed(float speed)
    {
        this.speed = speed;
    }

    public IExerciseAlgorithm CreateExerciseAlgorithm() => new Fixed(speed);

    public float CalculateScore() => speed;

    public float CalculateSpeed() => speed;

    public void HandleHint(float hintSpeed)
    {
    }

    public float CalculateSustainScore()
    {
        return speed;
    }
}
