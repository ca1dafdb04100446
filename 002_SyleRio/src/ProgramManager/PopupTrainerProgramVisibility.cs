/*
 * Popup that lets the user choose which program admins can see a program, tracked as a list of
 * excluded admin instances. ShowPopup parses the comma-separated exclusion string and builds one
 * toggle row per admin, and each toggle updates the list through UpdateList. Submit joins the list
 * back into a comma-separated string. It either saves that through DataEditManager first, closing
 * only on success, or hands the string straight to the caller.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ProgramManager
{
    public class PopupTrainerProgramVisibility : PopupManager
    {
        [Header("Setup")]
        [SerializeField] private Transform _content;
        [SerializeField] private ScrollRect _scrollRect;
        /// <summary>
        /// Instances of admins who are hidden from the program; an admin absent from this list is
        /// visible.
        /// </summary>
        private List<string> _excludedAdmins;

        private string _ntp;
        /// <summary>
        /// When true, Submit stores the visibility itself before reporting; when false, it only
        /// reports to the caller.
        /// </summary>
        private bool _isUpdateAfterSubmit;
        System.Action<string> _onSubmit;

        public void ShowPopup(string ntp, List<ProgramAdminInfo> allAdmins, string excludedAdmins, bool isUpdateAfterSubmit, System.Action<string> onSubmit = null)
        {
            ShowPopup();

            _ntp = ntp;
            _isUpdateAfterSubmit = isUpdateAfterSubmit;
            _onSubmit = onSubmit;
            // "a,b" becomes ["a","b"]; a null, empty or blank string becomes an empty list, so
            // every admin starts visible.
            _excludedAdmins = !string.IsNullOrWhiteSpace(excludedAdmins) ? excludedAdmins.Split(',').ToList() : new List<string>();

            // Child 0 is hidden, and so are leftover rows from a longer earlier list.
            _content.GetChild(0).gameObject.SetActive(false);
            for (int i = allAdmins.Count; i < _content.childCount; i++)
            {
                _content.GetChild(i).gameObject.SetActive(false);
            }

            for (int i = 0; i < allAdmins.Count; i++)
            {
                GameObject thisGameObject = _content.PoolFirstChildGameObject(i);
                // A row starts checked when its admin is not in the exclusion list.
                thisGameObject.GetComponent<ProgramVisibilityItem>().Init(allAdmins[i], !_excludedAdmins.Contains(allAdmins[i].Instance), UpdateList);
                thisGameObject.SetActive(true);
            }

            _scrollRect.ScrollToTop();
            _popupScrollScaler.RefreshPopupScrollSize(true);
        }

        /// <summary>
        /// Checking an admin removes it from the exclusions and unchecking adds it. The list is
        /// only changed in memory until Submit.
        /// </summary>
        void UpdateList(ProgramAdminInfo user, bool isInclude)
        {
            if (isInclude)
            {
                _excludedAdmins.Remove(user.Instance);
            }
            else
            {
                _excludedAdmins.Add(user.Instance);
            }
        }

        public override void Submit()
        {
            if (_isUpdateAfterSubmit)
            {
                // The coroutine receives the exclusion list; on failure the popup stays open and
                // PostSubmit runs, so the user can retry.
                StartCoroutine(Singleton<DataEditManager>.Instance.UpdateNTpVisibility(_ntp, _excludedAdmins, (isSuccess) =>
                {
                    if (isSuccess)
                    {
                        NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The program visibility has been updated.", 8.0f);
                        // The caller gets the same comma-joined form ShowPopup accepts, e.g.
                        // ["a","c"] becomes "a,c".
                        _onSubmit?.Invoke(string.Join(',', _excludedAdmins));
                        HidePopup(true);
                    }
                    else
                    {
                        NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8.0f);
                        PostSubmit();
                    }
                }));
            }
            else
            {
                _onSubmit?.Invoke(string.Join(',', _excludedAdmins));
                HidePopup(true);
            }
        }
    }
}
