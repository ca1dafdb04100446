/*
 * Asset pairing a hover clip and a click clip for interface sounds.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "UIAudioProfile", menuName = "Audio Profiles/UI Audio Profile")]
public class UIAudioProfile : ScriptableObject
{
    public AudioClip hover;
    public AudioClip click;
}
