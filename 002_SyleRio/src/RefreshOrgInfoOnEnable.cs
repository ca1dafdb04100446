/*
 * Reloads organization info each time the object is enabled, skipping it when no DataManager
 * instance exists.
 */
using UnityEngine;

public class RefreshOrgInfoOnEnable : MonoBehaviour
{
    public void OnEnable()
    {
        if (DataManager.Instance != null)
        {
            DataManager.Instance.LoadOrganizationInfo();
        }
    }
}
