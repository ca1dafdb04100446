/*
 * Labels one numbered invite row, turning the zero-based index into a 1-based label, so index 0
 * reads "Invite User #1:".
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SubAccountField : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _label;
    public TMP_InputField EmailInput;

    public void Init(int index)
    {
        _label.text = $"Invite User #{index + 1}:";
    }
}
