using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

///Shows a dialog that warns the user when an exercise is invalid
public class PopupInvalidTraining : PopupManager
{
    [HideInInspector] public UnityEvent OnReturn;
    [HideInInspector] public UnityEvent OnTryAgain;

    public GameObject BackgroundFade;

    public PopupInvalidTraining()
    {
        OnReturn = new UnityEvent();
        OnTryAgain = new UnityEvent();
    }

    /// <summary>
    /// Return only raises the event; hiding the popup is left to the listeners.
    /// </summary>
    public void Return()
    {
        OnReturn.Invoke();
    }

    public void TryAgain()
    {
        // Listeners run before the popup hides.
        OnTryAgain.Invoke();
        HidePopup(true);
    }
}
