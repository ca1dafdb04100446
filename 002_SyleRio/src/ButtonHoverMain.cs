/*
 * Gives a UI button a hover response: pointer enter tints the first child's text on buttons tagged
 * WelcomeButton and, when enabled, hides the second child, and pointer exit undoes both.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

using geniikw.DataRenderer2D;

#pragma warning disable 0649

public class ButtonHoverMain : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
{

    private Outline theOutline;

    private UILine theUILine;
    private int aLineOption;

    public Color hoverEnterColor;
    public Color hoverExitColor;

    public bool hideOutlineOnHover;

    private bool updateTheLine;

    public void Awake()
    {
        // Caches the Outline on this same object, which is null if none is attached.
        theOutline = gameObject.GetComponent<Outline>();
    }

	public void OnPointerEnter(PointerEventData eventData)
	{
        // Relies on child 0 carrying a Text component; a button with any other tag keeps its text
        // color on hover.
        if(gameObject.tag == "WelcomeButton")
        {
            this.gameObject.transform.GetChild(0).GetComponent<Text>().color = hoverEnterColor;
        }

        if(hideOutlineOnHover)
        {
            // Child 1 is switched off rather than recolored, so only OnPointerExit turns it back
            // on.
            this.gameObject.transform.GetChild(1).gameObject.SetActive(false);
        }         
	}

    public void OnPointerExit(PointerEventData eventData)
	{
        if(gameObject.tag == "WelcomeButton")
        {
            this.gameObject.transform.GetChild(0).GetComponent<Text>().color = hoverExitColor;
        }

        if(hideOutlineOnHover)
        {
            this.gameObject.transform.GetChild(1).gameObject.SetActive(true);
        }         
	}

    public void OnSelect(BaseEventData eventData)
    {

    }
        
    public void OnDeselect(BaseEventData eventData)
    {

    }

    public void OnPointerDown(PointerEventData eventdata)
    {

    }

    public void OnPointerUp(PointerEventData eventdata)
    {

    }

    public void OnPointerClick(PointerEventData eventdata)
    {

    }

    void FixedUpdate()
    {

    }
}
