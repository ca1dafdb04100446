/*
 * Exposes playback as an instance method so scene objects can send a clip to the shared persistent
 * source.
 */
using UnityEngine;

public class PersistentAudioPlayer : MonoBehaviour
{
    public void Play(AudioClip clip)
    {
        PersistentAudioHelper.PlayAudio(clip);
    }
}
