/*
 * Builds the sub-account list once when the page starts, replacing whatever rows the container
 * already holds. Rows come from one prefab in a fixed order: Active, then Pending, then one
 * Available row per unassigned slot. All rows share the page's loader and blocker and one running
 * 1-based number.
 */
using UnityEngine;

public class SubAccountPage : MonoBehaviour
{
    [Header("Setup")] 
    public Transform _subAccountsContainer;
    public GameObject _subAccountPrefab;
    public GameObject _subAccountLoader;
    public GameObject _subAccountBlocker;

    private void Start()
    {
        var subAccountInfo = Singleton<DataManager>.Instance.AllUserInfo.Data.SubAccountInfo;

        _subAccountsContainer.ClearAllChildren(0, true);
        // The number carries across all three loops: 2 active, 1 pending and 3 unassigned accounts
        // give Users 1–2 Active, User 3 Pending and Users 4–6 Available.
        var index = 1;
        
        for (int i = 0; i < subAccountInfo.Active.Count; i++)
        {
            Instantiate(_subAccountPrefab, _subAccountsContainer)
                .GetComponent<SubAccount>()
                .Init(index++, SubAccountStatus.Active, subAccountInfo.Active[i], _subAccountLoader, _subAccountBlocker);
        }
        
        for (int i = 0; i < subAccountInfo.Pending.Count; i++)
        {
            Instantiate(_subAccountPrefab, _subAccountsContainer)
                .GetComponent<SubAccount>()
                .Init(index++, SubAccountStatus.Pending, subAccountInfo.Pending[i], _subAccountLoader, _subAccountBlocker);
        }
        
        // UnassignedAccounts is a count, not a list, so these rows get null data.
        for (int i = 0; i < subAccountInfo.UnassignedAccounts; i++)
        {
            Instantiate(_subAccountPrefab, _subAccountsContainer)
                .GetComponent<SubAccount>()
                .Init(index++, SubAccountStatus.Available, null, _subAccountLoader, _subAccountBlocker);
        }

        // This runs after all rows exist, so the hover handling reaches every new child.
        Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(_subAccountsContainer);
    }
}
