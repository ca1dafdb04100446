/*
 * Turns the image half a turn on Z, one way for true and back for false, so an on/off pair
 * restores the starting rotation.
 */
using UnityEngine;
using UnityEngine.UI;

public class SetImageRotation : MonoBehaviour
{
    public void SetRotation180(bool toggle)
    {
        GetComponent<Image>().rectTransform.Rotate(new Vector3(0, 0, toggle ? 180 : -180));
    }
}
