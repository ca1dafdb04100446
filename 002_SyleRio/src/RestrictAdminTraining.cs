/*
 * At start, when the organization restricts admin training, hides the listed GameObjects and
 * removes the named columns from the admin table's default column states.
 */
using System.Collections.Generic;
using UnityEngine;
// Disables certain things if admin training is restricted
public class RestrictAdminTraining : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private GameObject[] _objectsToDisable;
    [SerializeField] private List<string> _adminTableColumnsToHide;
    [SerializeField] private TableAdmins _adminTable;

    private void Start()
    {
        if (DataManager.Instance.OrganizationInfo.OrgDetails.IsRestrictAdminTraining)
        {
            foreach (GameObject i in _objectsToDisable)
            {
                i.SetActive(false);
            }
            // The loop iterates backwards so that RemoveAt does not shift entries that have not
            // been checked yet.
            for (int i = _adminTable.DefaultTableColumnsStates.Count - 1; i >= 0; i--)
            {
                if (_adminTableColumnsToHide.Contains(_adminTable.DefaultTableColumnsStates[i].Instance, true))
                {
                    _adminTable.DefaultTableColumnsStates.RemoveAt(i);
                }
            }
        }
    }

}
