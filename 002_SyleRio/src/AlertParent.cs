/*
 * Shows a summary icon while at least one of its AlertChild entries is active. In Start it hands
 * each child a callback, and every child state change then rescans all children.
 */
using UnityEngine;

public class AlertParent : MonoBehaviour
{
    [SerializeField]
    private GameObject _icon;
    [SerializeField]
    private AlertChild[] _alertChildren;

    void Start()
    {
        foreach (AlertChild alertChild in _alertChildren)
        {
            alertChild.Init(OnChildStateChange);
        }
    }

    private void OnChildStateChange()
    {
        // Returns on the first active child found; the icon is hidden only when none are active.
        foreach (AlertChild alertChild in _alertChildren)
        {
            if (alertChild.IsActive)
            {
                _icon.SetActive(true);
                return;
            }
        }

        _icon.SetActive(false);
    }
}
