/*
 * Underlines the assigned text while the pointer hovers over this object; on exit the style
 * becomes Normal, dropping any other style it had.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class UnderlineTextOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public TextMeshProUGUI TextToUnderline;

	public void OnPointerEnter(PointerEventData eventData)
	{
        TextToUnderline.fontStyle = FontStyles.Underline;
	}

    public void OnPointerExit(PointerEventData eventData)
    {
        TextToUnderline.fontStyle = FontStyles.Normal;
    }
}
