// Stands in for the project's missing NTTAManager; its callers only read whether an NTTA popup is open.
using UnityEngine;

/// <summary>
/// Keeps whether a non-target-trigger-action popup is open over the exercise. Targets ignore
/// clicks while it is.
/// </summary>
public class NTTAManager : MonoBehaviour
{
    public bool IsInNTTAPopup { get; set; }
}
