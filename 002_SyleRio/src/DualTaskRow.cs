/*
 * Holds references to two hover-styled toggles and a spacing object for one row.
 */
using UnityEngine;

public class DualTaskRow : MonoBehaviour
{
    public ToggleHoverStyling FirstToggle;
    public ToggleHoverStyling SecondToggle;
    public GameObject Spacing;
}
