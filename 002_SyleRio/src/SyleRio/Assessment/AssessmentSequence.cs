// Stands in for the project's missing AssessmentSequence; AssessmentManager only reads its video URL.
using UnityEngine;

namespace SyleRio.Assessment
{
    /// <summary>
    /// The assessment's sequence video. Its URL is set in the scene; an empty URL means there is no
    /// video to cache.
    /// </summary>
    public class AssessmentSequence : MonoBehaviour
    {
        [SerializeField] private string _sequenceVideoUrl;

        public string SequenceVideoUrl => _sequenceVideoUrl;
    }
}
