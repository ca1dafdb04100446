/*
 * Shows a list of milestone rows, each with a count and text, and an expandable list of per-user
 * sub rows below the row whose arrow was clicked. InitList reuses row objects cloned from a hidden
 * placeholder. Each row's arrow calls ShowSubRow, which keeps at most one row open through OpenRow
 * and rebuilds the shared sub-row list from its own placeholder. A sub row can offer a dashboard
 * button that loads another scene and fetches that user's data before the scene is activated.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class OrgHomeMilestones : MonoBehaviour
{
    [SerializeField] private GameObject EmptyPlaceholder;
    [SerializeField] private GameObject PlaceholderRow;
    [SerializeField] private GameObject SubRowList;
    [SerializeField] private GameObject PlaceholderSubRow;
    
    private List<GameObject> InstantiatedRows;
    private UserMilestoneWidgetRow OpenRow;

    private void Start()
    {
        PlaceholderRow.SetActive(false);
        SubRowList.SetActive(false);
        PlaceholderSubRow.SetActive(false);
    }

    public void InitList(List<Row> rows)
    {
        EmptyPlaceholder.SetActive(rows.Count == 0);
        // Created on first use and kept across calls, so rows cloned earlier are reused by index.
        InstantiatedRows ??= new List<GameObject>();
        
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            GameObject go;
            
            if (InstantiatedRows.Count > i)
            {
                go = InstantiatedRows[i];
            }
            else
            {
                go = Instantiate(PlaceholderRow, PlaceholderRow.transform.parent);
                InstantiatedRows.Add(go);
            }
            
            var widget = go.GetComponent<UserMilestoneWidgetRow>();
            widget.Count.text = row.Count.ToString();
            widget.Text.text = row.Text;
            
            // A copy is needed because the lambda would otherwise capture the shared loop variable
            // and see its final value.
            var idx = i;
            // Clearing first stops reused rows from piling up listeners from earlier InitList
            // calls.
            widget.ArrowBtn.onClick.RemoveAllListeners();
            widget.ArrowBtn.onClick.AddListener(() => ShowSubRow(idx, widget, row.SubRows));
            
            go.SetActive(true);
        }

        for (var i = rows.Count; i < InstantiatedRows.Count; i++)
        {
            InstantiatedRows[i].SetActive(false);
        }
    }

    public void ShowSubRow(int idx, UserMilestoneWidgetRow row, List<SubRow> subRows)
    {
        // Flips the open row's arrow back; if the clicked row is the open one this closes it,
        // otherwise the new row's arrow is flipped further down.
        if (OpenRow != null)
        {
            OpenRow.SwitchArrowRotation();
        }

        var tracker = DataManager.Instance;
        SubRowList.SetActive(false);

        // Clicking the open row again only closes it.
        if (OpenRow == row)
        {
            OpenRow = null;
            return;
        }
        
        OpenRow = row;
        OpenRow.SwitchArrowRotation();

        if (SubRowList.activeSelf)
        {
            return;
        }

        // Index 0 is skipped, and children past subRows.Count are destroyed, for example those
        // from index 3 on when there are two sub rows.
        for (var i = subRows.Count + 1; i < SubRowList.transform.childCount; i++)
        {
            Destroy(SubRowList.transform.GetChild(i).gameObject);
        }
        
        for (var i = 0; i < subRows.Count; i++)
        {
            GameObject go;
            if (SubRowList.transform.childCount > i + 1)
            {
                go = SubRowList.transform.GetChild(i + 1).gameObject;
            }
            else
            {
                go = Instantiate(PlaceholderSubRow, SubRowList.transform);
            }
            
            var widget = go.GetComponent<UserMilestoneWidgetSubRow>();
            widget.Username.text = subRows[i].Username;
            widget.Date.text = TableCoachUsers.FormatDate(subRows[i].Date);

            var username = subRows[i].UserInstance;
            if (subRows[i].IsShowDashboardButton)
            {
                widget.DashboardButton.onClick.RemoveAllListeners();
                widget.DashboardButton.onClick.AddListener(() =>
                {
                    
                    widget.DashboardButton.interactable = false;
                    widget.DashboardLoader.SetActive(true);

                    // The callback receives a function that activates the loaded scene; it is
                    // called only after FetchUserData finishes for this sub row's user instance.
                    tracker.LoadSceneAsync("EndUserDashBoardScene", activateScene =>
                    {
                        tracker.PreviousOrgDashPage = OrgDashboardPage.Home;
                        StartCoroutine(tracker.FetchUserData(true, () => activateScene(), username));
                    });

                });
                widget.DashboardButton.gameObject.SetActive(true);
            }
            else
            {
                widget.DashboardButton.gameObject.SetActive(false);
            }
            
            go.SetActive(true);
        }
        
        // Sibling index idx + 2, for example 4 for the third row, ties the list's position to the
        // clicked row's index.
        SubRowList.transform.SetSiblingIndex(idx + 2);
        SubRowList.SetActive(true);
    }

    public struct Row
    {
        public Row(string text, List<SubRow> subRows)
        {
            // Count is taken from the list's length, so subRows must not be null.
            Count = subRows.Count;
            Text = text;
            SubRows = subRows;
        }

        public int Count;
        public string Text;
        public List<SubRow> SubRows;
    }
    
    public struct SubRow
    {
        public SubRow(string username, string instance, string date, bool isShowDashboardButton)
        {
            Username = username;
            UserInstance = instance;
            // A date that cannot be parsed leaves Date at its default value.
            DateTime.TryParse(date, out Date);
            IsShowDashboardButton = isShowDashboardButton;
        }

        public string Username;
        public string UserInstance;
        public DateTime Date;
        public bool IsShowDashboardButton;
    }
}
