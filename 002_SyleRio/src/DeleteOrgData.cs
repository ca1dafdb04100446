/*
 * Holds the user, group and admin tables and a confirm popup for subclasses that override Submit.
 * DeleteItems only clears the popup's continue listeners.
 */
using UnityEngine;
using UnityEngine.UI;

public class DeleteOrgData : MonoBehaviour
{
    public TableUsers TableUsers;
    public TableGroups TableGroups;
    public TableAdmins TableAdmins;
    public PopupConfirm PopupConfirm;

    protected int _nbOfSelectedItems;
    
    public virtual void Submit() { }

    protected void DeleteItems(bool areAllSelected, string allSelectedFilters) {
        PopupConfirm.OnContinue.RemoveAllListeners();
    }
}
