/*
 * Swaps a UI text label to "COMING SOON" while the pointer hovers over the object, then restores
 * the text captured at Start when the pointer leaves.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ComingSoonHoverText : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Text Text;
    private string initialText;

    void Start()
    {
        initialText = Text.text;
    }
   
    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        Text.text = "COMING SOON";
    }
    
    public virtual void OnPointerExit(PointerEventData eventData)
    {
        Text.text = initialText;
    }
}
