/*
 * Places the end caps of one radial fill: the end cap turns to the fill's edge and, given a
 * gradient, each cap takes the gradient colour at its angle.
 */
using UnityEngine;
using UnityEngine.UI;

public class RadialChartFill : MonoBehaviour
{
    [SerializeField] Image ImageStart;
    [SerializeField] Image ImageEnd;

    float RotationOffset = -180;

    public void SetRadialFill(float fill, UIGradient gradient = null, float gradientWidthScaling = 1f)
    {
        // An empty fill hides both caps; any other value shows them again.
        if (fill == 0)
        {
            ImageStart.gameObject.SetActive(false);
            ImageEnd.gameObject.SetActive(false);
            return;
        }
        
        Vector3 newLocalEulerAngles = ImageEnd.transform.localEulerAngles;
        // A full fill gives -180° and a quarter fill gives 90°.
        newLocalEulerAngles.z = ((1 - fill) * 360) + RotationOffset;

        ImageEnd.transform.localEulerAngles = newLocalEulerAngles;

        if (!ImageStart.gameObject.activeSelf)
        {
            ImageStart.gameObject.SetActive(true);
            ImageEnd.gameObject.SetActive(true);
        }

        if (gradient != null)
        {
            // With a scaling of 1 the sine maps into 0..1; larger scalings exceed that range,
            // which Color.Lerp clamps.
            float fillStartScale = (Mathf.Sin(ImageStart.transform.eulerAngles.z * Mathf.Deg2Rad) * gradientWidthScaling + 1) / 2;
            float fillEndScale = (Mathf.Sin(ImageEnd.transform.eulerAngles.z * Mathf.Deg2Rad) * gradientWidthScaling + 1) / 2;
            
            ImageStart.color = Color.Lerp(gradient.m_color1, gradient.m_color2, fillStartScale);
            ImageEnd.color = Color.Lerp(gradient.m_color1, gradient.m_color2, fillEndScale);
        }
    }
}
