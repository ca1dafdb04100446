/*
 * Holds the parts of a milestone row and flips its arrow to show whether the row is open.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UserMilestoneWidgetRow : MonoBehaviour
{
    [SerializeField] public Button ArrowBtn;
    [SerializeField] public RectTransform ArrowTransform;
    [SerializeField] public TextMeshProUGUI Count;
    [SerializeField] public TextMeshProUGUI Text;

    public void SwitchArrowRotation()
    {
        // A 180° turn each time, so two calls restore the original direction.
        ArrowTransform.GetComponent<RectTransform>().Rotate(new Vector3(0,0,180));
    }
}
