/*
 * Tints a set of buttons, and chosen entries of a HoverStyling, with a highlight color and
 * restores their original colors when unhighlighted.
 */
using UnityEngine;
using UnityEngine.UI;
using static PointerCursor;

public class HighlightGraphics : MonoBehaviour
{
    public Button[] Graphics;
    public Color HighlightColor;
    public HoverStyling HoverStylings;
    public int[] HoverStylingIndex;

    private bool isHighlighted;

    /// <summary>
    /// Setting the property applies the change immediately through SetHighlight.
    /// </summary>
    public bool IsHighlighted
    {
        get
        {
            return isHighlighted;
        }

        set
        {
            isHighlighted = value;
            SetHighlight(isHighlighted);
        }
    }

    /// <summary>
    /// Captured in Awake before Start or any later highlight, so they hold the buttons' original
    /// colors.
    /// </summary>
    private Color[] normalColor;
    private Color hoverStylingNormalColor;

    private void Awake()
    {
        SetNormalColors();
    }

    void Start()
    {
        SetHighlight(IsHighlighted);
    }

    public void SetHighlight(bool highlight)
    {
        for (int i = 0; i < Graphics.Length; i++)
        {
            // ColorBlock is a struct, so it is copied, edited and assigned back for the change to
            // take effect.
            ColorBlock colors = Graphics[i].colors;
            colors.normalColor = highlight ? HighlightColor : normalColor[i];
            Graphics[i].colors = colors;
        }

        if (HoverStylings != null)
        {
            // Each HoverStylingIndex entry must be a valid index into GraphicsToTransition.
            for (int i = 0; i < HoverStylingIndex.Length; i++)
            {
                ColorBlock colors = HoverStylings.GraphicsToTransition[HoverStylingIndex[i]].colors;
                // Unhighlighting restores every indexed entry to the single color read from the
                // first one in SetNormalColors.
                colors.normalColor = highlight ? HighlightColor : hoverStylingNormalColor;
                HoverStylings.GraphicsToTransition[HoverStylingIndex[i]].colors = colors;
            }
            // Forces the hover styling to apply the new normal colors without waiting for its next
            // state change.
            HoverStylings.ForceRetransition();
        }
    }

    private void SetNormalColors()
    {
        normalColor = new Color[Graphics.Length];
        for (int i = 0; i < Graphics.Length; i++)
        {
            normalColor[i] = Graphics[i].colors.normalColor;
        }

        if (HoverStylings != null && HoverStylingIndex.Length > 0)
            hoverStylingNormalColor = HoverStylings.GraphicsToTransition[HoverStylingIndex[0]].colors.normalColor;
    }
}
