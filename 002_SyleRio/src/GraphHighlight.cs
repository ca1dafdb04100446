/*
 * Exposes a TextMeshPro text field, assigned in the Inspector, for displaying a value.
 */
using UnityEngine;

public class GraphHighlight : MonoBehaviour
{
    [Header("Setup")]
    public TMPro.TMP_Text Value;
}
