/*
 * Colors the Label text of each child toggle by its on state, both on Init and on every later
 * change.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RadioGroupFadeItem : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField]
    private Color _selectedColor;
    [SerializeField]
    private Color _unselectedColor;

    public void Init()
    {
        // Each child must have a Toggle with a child named "Label" that has a TextMeshProUGUI.
        for (int i = 0; i < transform.childCount; i++)
        {
            Toggle toggle = transform.GetChild(i).GetComponent<Toggle>();
            var label = toggle.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            label.color = toggle.isOn ? _selectedColor : _unselectedColor;

            // Reads toggle.isOn instead of the value passed in, which gives the same color choice.
            toggle.onValueChanged.AddListener(value =>
            {
                label.color = toggle.isOn ? _selectedColor : _unselectedColor;
            });
        }
    }
}
