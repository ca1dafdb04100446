/*
 * Offers two choices after a session submit fails. Submit hides the popup and then invokes
 * ResubmitSession, and the cache button invokes CacheSession. The cache listener is replaced on
 * each show so it never stacks.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class PopupHandleFailedSessionSubmit : PopupManager
{
    [SerializeField] private Button _cacheSessionBtn;
    public Action ResubmitSession { get; set; }
    public Action CacheSession { get; set; }

    public override void ShowPopup()
    {
        _cacheSessionBtn.onClick.RemoveAllListeners();
        _cacheSessionBtn.onClick.AddListener(() =>
        {
            CacheSession?.Invoke();
        });

        base.ShowPopup();
    }

    public override void Submit()
    {
        base.Submit();

        HidePopup();

        ResubmitSession?.Invoke();
    }
}
