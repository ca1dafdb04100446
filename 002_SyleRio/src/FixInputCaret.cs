/*
 * Works around input field caret behaviour in two ways. One frame after enabling, it moves a first
 * child not named Background, Placeholder or Text to sibling index 1. When an unfocused field is
 * pressed, it forwards the press to the field twice: once at once and once a frame later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class FixInputCaret : MonoBehaviour, IPointerDownHandler
{

    public InputField inputField;

    void OnEnable()
    {
        if (inputField == null)
        {
            inputField = GetComponent<InputField>();
        }

        StartCoroutine(CheckForCaret());
    }

    IEnumerator CheckForCaret()
    {
        yield return null;

        if (inputField != null)
        {
            // GetChild(0) needs the field to have at least one child.
            Transform tempTransform = inputField.transform.GetChild(0);
            if (!tempTransform.name.StartsWith("Background") && !tempTransform.name.StartsWith("Placeholder") && !tempTransform.name.StartsWith("Text"))
            {
                tempTransform.SetSiblingIndex(1);
            }
        }
    }

    public void OnPointerDown(PointerEventData eventdata)
    {
        if (!inputField.isFocused)
        {
            inputField.OnPointerDown(eventdata);
            StartCoroutine(PointerDownHandler(eventdata));
        }
    }

    IEnumerator PointerDownHandler(PointerEventData eventdata)
    {
        // WaitForSeconds(0) makes the second forwarded press arrive on a later frame.
        yield return new WaitForSeconds(0);
        inputField.OnPointerDown(eventdata);
    }
}
