/*
 * Plays the shared UI click sound on a click and the hover sound when the pointer enters, through
 * the persistent audio helper.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ButtonAudio : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler
{
    public void OnPointerClick(PointerEventData eventData)
    {
        PersistentAudioHelper.PlayAudio(DataManager.Instance.UIAudio.click);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        PersistentAudioHelper.PlayAudio(DataManager.Instance.UIAudio.hover);
    }
}
