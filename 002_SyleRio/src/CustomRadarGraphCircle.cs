/*
 * Pairs a ring image with its value label for CustomRadarGraph.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CustomRadarGraphCircle : MonoBehaviour
{
    [Header("Setup")]
    public TMP_Text Label;
    public Image Circle;
}
