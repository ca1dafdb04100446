/*
 * Shared base that lets callers set and read any input widget's value as a string.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public abstract class InputFieldBase : MonoBehaviour
{
    public abstract void SetValue(string value);
    public abstract string GetValue();
}
