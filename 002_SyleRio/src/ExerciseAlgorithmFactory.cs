/*
 * Keeps one lazily created registry of prototype algorithms keyed by lowercased name, and builds
 * each new algorithm by asking the matching prototype to create it.
 */
using System.Collections.Generic;

public class ExerciseAlgorithmFactory
{
    private Dictionary<string, IExerciseAlgorithm> _RegisteredAlgorithmsRegistery = new Dictionary<string, IExerciseAlgorithm>();
    
    private static ExerciseAlgorithmFactory instance;
    public static ExerciseAlgorithmFactory Instance {
        get 
        {
            if (instance == null) 
            { 
                instance = new ExerciseAlgorithmFactory(); 
            }
            return instance;
        }
    }
    
    public void RegisterAlgorithm(string algorithm_name, IExerciseAlgorithm algorithm)
    {
        // Lowercasing makes names case-insensitive, so "Squat" and "squat" share one entry, and
        // re-registering a name replaces the earlier prototype.
        _RegisteredAlgorithmsRegistery[algorithm_name.ToLower()] = algorithm;
    }

    public IExerciseAlgorithm CreateAlgorithm(string algorithm_name)
    {
        // A name that was never registered throws KeyNotFoundException from the dictionary
        // indexer.
        return _RegisteredAlgorithmsRegistery[algorithm_name.ToLower()].CreateExerciseAlgorithm();
    }
}
