using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Slider))]
public class SliderPercentLabel : MonoBehaviour
{
    public TMP_Text Slider;
    public TMP_Text Slider100;
    public TMP_Text Slider0;

    // Start is called before the first frame update
    void Start()
    {
        SetSlider(GetComponent<Slider>().value);
    }

    /// <summary>
    /// Below 25 the label shows at the low end, 100 and above at the full end, otherwise on the
    /// handle.
    /// </summary>
    public void SetSlider(float value)
    {
        Slider.gameObject.SetActive(value >= 25 && value < 100);
        Slider100.gameObject.SetActive(value >= 100);
        Slider0.gameObject.SetActive(value < 25);
            
        // set text also at 0/100 so the layout stays the same
        Slider.text = (int)value + "%";
        Slider0.text = (int)value + "%";
    }
}
