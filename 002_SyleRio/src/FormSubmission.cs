/*
 * Enter or keypad Enter triggers the submit button's click listeners, but only when one of the
 * listed fields is the selected object and the button is interactable.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class FormSubmission : MonoBehaviour
{
    public GameObject[] FormFields;
    public Button SubmitButton;

    // Update is called once per frame
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            if (IsFormSelected())
            {
                if (SubmitButton.interactable)
                {
                    SubmitButton.onClick.Invoke();
                }
            }
        }
    }

    /// <summary>
    /// This is an exact object match, so a selected child of a listed field does not count.
    /// </summary>
    bool IsFormSelected()
    {
        foreach (GameObject g in FormFields)
        {
            if (EventSystem.current.currentSelectedGameObject == g)
            {
                return true;
            }
        }

        return false;
    }
}
