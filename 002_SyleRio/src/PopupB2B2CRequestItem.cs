/*
 * One request row: shows the user's name and email and forwards accept or deny to the handler
 * given to Init. The row's Remove animation is passed as the follow-up, which PopupB2B2CRequest
 * runs only after a successful transfer.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PopupB2B2CRequestItem : MonoBehaviour
{
    [SerializeField] private TMP_Text _label = default;
    [SerializeField] private Button _accept = default;
    [SerializeField] private Button _deny = default;
    [SerializeField] private Animator _animator = default;

    public void Init(B2B2CRequestUser user, Action<string, bool, Action> onTransferUser)
    {
        _label.text = user.FirstName + " " + user.LastName + " - " + user.Email;

        _accept.onClick.AddListener(() =>
        {
            onTransferUser(user.Instance, true, RemoveUser);
        });

        _deny.onClick.AddListener(() =>
        {
            onTransferUser(user.Instance, false, RemoveUser);
        });
    }

    private void RemoveUser()
    {
        _animator.SetTrigger("Remove");
    }
}
