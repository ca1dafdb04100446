/*
 * Flips an arrow image by 180 degrees whenever a dropdown opens or closes. The open state is
 * inferred from the dropdown's child count compared with the count recorded at Start.
 */
using UnityEngine;
using UnityEngine.UI;

public class ArrowDropdownRotation : MonoBehaviour
{
    public Transform Dropdown;
    public Image ArrowImage;
    public GameObject Calendar;
    bool dropdownOpen = false;
    int defaultDropdownChild;

    void Start()
    {
        if (Dropdown == null)
        {
            Dropdown = gameObject.transform;
        }
        // The child count at Start is the closed baseline, and any extra child counts as open.
        defaultDropdownChild = Dropdown.childCount;
    }

    public void Update()
    {
        // Closing needs the count back at the baseline and, when a calendar is assigned, that
        // calendar hidden as well.
        if ((Dropdown.childCount > defaultDropdownChild && !dropdownOpen) || (dropdownOpen && Dropdown.childCount == defaultDropdownChild && (Calendar == null || !Calendar.activeSelf)))
        {
            dropdownOpen = !dropdownOpen;
            // Opening and closing rotate in opposite directions, so each open and close pair
            // returns the arrow to its starting angle.
            ArrowImage.rectTransform.Rotate(new Vector3(0, 0, dropdownOpen ? 180 : -180));
        }

    }
}
