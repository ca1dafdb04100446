/*
 * Lists users asking to join the organization and lets the admin accept or deny each one, or
 * accept all at once, through DataEditManager.TransferOrgUsers. SetUsers stores the list and
 * builds one row per user, handing each row TransferUser. Every successful answer shrinks the
 * list, and HandleUserCountChange refreshes the text and alert badge, closing the popup with a
 * success notice once the list is empty. Accepted users are counted in _usersAdded, which
 * CancelFlow adds to the organization's user count on closing.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Open from popup billing from dashboard settings for b2b2c requests
/// </summary>
public class PopupB2B2CRequest : PopupManager
{
    [SerializeField] private CanvasGroup _canvasGroup = default;
    [SerializeField] private TMP_Text _description = default;
    [SerializeField] private TMP_Text _userAmount = default;
    [SerializeField] private Button _acceptAll = default;
    [SerializeField] private Button _return = default;
    [SerializeField] private GameObject _loader = default;

    [Header("Request Item")]
    [SerializeField] private Transform _requestContainer = default;
    [SerializeField] private GameObject _requestPrefab = default;

    [Header("Alert")]
    [SerializeField] private AlertChild _alert;

    private List<B2B2CRequestUser> _users;
    /// <summary>
    /// Accepted transfers since the last ShowPopup; denied requests are not counted.
    /// </summary>
    private int _usersAdded = 0;

    public override void Start()
    {
        base.Start();

        _acceptAll.onClick.AddListener(AcceptAll);
        _return.onClick.AddListener(() => CancelFlow(true));
    }

    public override void ShowPopup()
    {
        base.ShowPopup();
        _usersAdded = 0;
    }

    /// <summary>
    /// Sends a one-user request and keeps the popup non-interactive behind the loader until it
    /// answers. Only on success is the user removed and the row's callback run; on failure the row
    /// stays so it can be tried again.
    /// </summary>
    private void TransferUser(string instance, bool isTransfer, Action callback)
    {
        _loader.SetActive(true);
        _canvasGroup.interactable = false;

        List<PostTransferOrgUsersUser> users = new List<PostTransferOrgUsersUser>();
        users.Add(new PostTransferOrgUsersUser
        {
            Instance = instance,
            IsTransfer = isTransfer
        });

        DataManager.Instance.RunCoroutine(DataEditManager.Instance.TransferOrgUsers(users, (bool isSuccess) =>
        {
            _loader.SetActive(false);
            _canvasGroup.interactable = true;
            
            if (isSuccess)
            {
                if (isTransfer)
                {
                    _usersAdded++;
                }
                RemoveUser(instance);
                callback.Invoke();
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
            }
        }));
    }

    private void AcceptAll()
    {
        _loader.SetActive(true);
        _canvasGroup.interactable = false;

        List<PostTransferOrgUsersUser> users = new List<PostTransferOrgUsersUser>();
        foreach(var u in _users)
        {
            users.Add(new PostTransferOrgUsersUser
            {
                Instance = u.Instance,
                IsTransfer = true
            });
        }
        
        DataManager.Instance.RunCoroutine(DataEditManager.Instance.TransferOrgUsers(users, (bool isSuccess) =>
        {
            _loader.SetActive(false);
            _canvasGroup.interactable = true;

            if (isSuccess)
            {
                // Counted before Clear because Count is read from the same list. The now empty
                // list makes HandleUserCountChange close the popup.
                _usersAdded += _users.Count;
                _users.Clear();

                HandleUserCountChange();
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
            }
        }));
    }

    public void SetUsers(List<B2B2CRequestUser> users)
    {
        // The caller's list is kept by reference, so later RemoveAll and Clear calls change it
        // too. An empty list closes the popup at once through HandleUserCountChange.
        _users = users;

        _requestContainer.ClearAllChildren();
        for(int i = 0; i < _users.Count; i++)
        {
            var row = Instantiate(_requestPrefab, _requestContainer);
            row.GetComponent<PopupB2B2CRequestItem>().Init(_users[i], TransferUser);
        }

        Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(_requestContainer);

        HandleUserCountChange();
    }

    private void RemoveUser(string instance)
    {
        _users.RemoveAll(u => u.Instance == instance);

        HandleUserCountChange();
    }

    private void HandleUserCountChange()
    {
        // Picks singular or plural wording; zero uses the plural text just before the popup
        // closes.
        if(_users.Count == 1)
        {
            _description.text = "You have <b>1</b> request from a user who wants to join your organization :";
        }
        else
        {
            _description.text = "You have <b>" + _users.Count + "</b> requests from users who want to join your organization : ";
        }

        // set button alert
        _alert.SetCount(_users.Count);

        // no more request
        if (_users.Count == 0)
        {
            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The user(s) have been transferred.");
            CancelFlow(true);
        }
    }

    public override void CancelFlow(bool isResetFields = true)
    {
        // update amount of users if some were added
        if(_usersAdded > 0)
        {
            // For example, three requests with two accepted and one denied leave _usersAdded at 2,
            // so NumUsers grows by 2 and the label shows the new total.
            Singleton<DataManager>.Instance.OrganizationInfo.OrgDetails.NumUsers += _usersAdded;
            _userAmount.text = Singleton<DataManager>.Instance.OrganizationInfo.OrgDetails.NumUsers.ToString();
        }

        base.CancelFlow(isResetFields);
    }
}
