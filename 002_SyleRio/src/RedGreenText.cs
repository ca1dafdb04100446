/*
 * At Start, colors integer text red when negative and green otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

public class RedGreenText : MonoBehaviour
{
    public Color RedColor, GreenColor;

    private void Start()
    {
        var txt = GetComponent<Text>();
        // Text that is not an integer, such as "1.5", keeps its current color.
        if (int.TryParse(txt.text, out int num))
        {
            txt.color = num < 0 ? RedColor : GreenColor;
        }
    }
}
