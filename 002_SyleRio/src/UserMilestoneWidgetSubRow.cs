/*
 * Holds the label, date, dashboard button and loading indicator that ShowSubRow fills for each sub
 * row.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UserMilestoneWidgetSubRow : MonoBehaviour
{
    [SerializeField] public TextMeshProUGUI Username;
    [SerializeField] public TextMeshProUGUI Date;
    [SerializeField] public Button DashboardButton;
    [SerializeField] public GameObject DashboardLoader;
}
