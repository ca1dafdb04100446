/*
 * Recolors the background gradients from the dashboard styling data held by the DataManager
 * singleton.
 */
using UnityEngine;

public class GradientManager : MonoBehaviour
{
    public UIGradient[] Background_Gradients;

    void Start()
    {
        DataManager dataManager = Singleton<DataManager>.Instance;
        // With no manager or no styling data, the gradients keep the values set on them.
        if (dataManager == null || dataManager.DashboardStylingData == null)
        {
            return;
        }

        // Each color is parsed separately; a string TryParseHtmlString rejects leaves that color
        // unchanged while the other may still apply.
        if (ColorUtility.TryParseHtmlString(dataManager.DashboardStylingData.GradientColor1, out Color gradientColor1))
        {
            foreach (UIGradient gradient in Background_Gradients)
            {
                // Gradients flagged IgnoreAutomaticRecolor keep their own colors and angle in all
                // three passes.
                if (!gradient.IgnoreAutomaticRecolor)
                    gradient.m_color1 = gradientColor1;
            }
        }

        if (ColorUtility.TryParseHtmlString(dataManager.DashboardStylingData.GradientColor2, out Color gradientColor2))
        {
            foreach (UIGradient gradient in Background_Gradients)
            {
                if (!gradient.IgnoreAutomaticRecolor)
                    gradient.m_color2 = gradientColor2;
            }
        }

        // The angle needs no parsing, so it is applied whenever styling data exists.
        foreach (UIGradient gradient in Background_Gradients)
        {
            if (!gradient.IgnoreAutomaticRecolor)
                gradient.m_angle = dataManager.DashboardStylingData.GradientAngle;
        }
    }
}
