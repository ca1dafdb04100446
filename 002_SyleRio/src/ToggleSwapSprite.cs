using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Swaps an Image's sprite between an on and an off sprite when the Toggle on the same object
/// changes value.
/// </summary>
public class ToggleSwapSprite : MonoBehaviour
{
    public Sprite SpriteOn, SpriteOff;
    public Image Image;
    private Toggle toggle;

    private void Start()
    {
        toggle = GetComponent<Toggle>();
        if (toggle == null)
        {
            Debug.LogError("ToggleSwapSprite couldn't find Toggle");
            return;
        }
        // Registered in Start, so the sprite shown before the first change is whatever the Image
        // already has.
        toggle.onValueChanged.AddListener(SwapSprite);
    }

    public void SwapSprite(bool toggle)
    {
        Image.sprite = toggle ? SpriteOn : SpriteOff;
    }
}
