/*
 * Swaps which of two UI graphics shows while the pointer hovers: OnEnable snaps Graphic1 opaque
 * and Graphic2 transparent, pointer enter cross-fades to Graphic2, and pointer exit fades back.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FadeBetweenGraphicsOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public float FadeDuration = 0.2f;
    public Graphic Graphic1;
    public Graphic Graphic2;

    /// <summary>
    /// A zero duration applies the alpha at once, so a re-enabled object starts from the resting
    /// state rather than mid-fade.
    /// </summary>
    void OnEnable()
    {
        if (Graphic1 != null)
            Graphic1.CrossFadeAlpha(1.0f, 0.0f, true);
        if (Graphic2 != null)
            Graphic2.CrossFadeAlpha(0.0f, 0.0f, true);
    }

    public void OnPointerEnter(PointerEventData data)
    {
        // These fades pass ignoreTimeScale false, so unlike the reset in OnEnable they follow
        // Time.timeScale.
        Graphic1.CrossFadeAlpha(0f, FadeDuration, false);
        Graphic2.CrossFadeAlpha(1f, FadeDuration, false);
    }

    public void OnPointerExit(PointerEventData data)
    {
        Graphic1.CrossFadeAlpha(1f, FadeDuration, false);
        Graphic2.CrossFadeAlpha(0f, FadeDuration, false);
    }
}
