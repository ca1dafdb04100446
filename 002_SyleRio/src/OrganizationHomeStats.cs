/*
 * Summary panel on the organization home page: an activity torus, stat cards and recent
 * milestones, all filled by RefreshDashboard from an org stats response. Start wires the torus
 * buttons and calls ShowLoader, which hides the content behind a loader until RefreshDashboard
 * reverses it. Torus buttons and some stat cards open the organization's end-user table with
 * filters, by selecting that table and switching to the Organization page.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class OrganizationHomeStats : MonoBehaviour {
  [Header("Setup")] [SerializeField] private GameObject Loader;
  [SerializeField] private List<GameObject> LoadingGameObjects;
  [SerializeField] private List<CanvasGroup> LoadingGameObjectCanvasGroups;
  
  [SerializeField] private TabSelector       PagesTabSelector;
  [SerializeField] private OrgTableSelector  OrgTableSelector;

  [Header("Torus")]
  [SerializeField] private OrgHomeTorus     Torus;
  [SerializeField] private Button           PendingUsers;
  [SerializeField] private Button           UsersExercising;
  [SerializeField] private Button           ActiveUsers;
  [SerializeField] private Button           RecentlyActiveUsers;
  [SerializeField] private Button           InactiveUsers;
  [SerializeField] private Button           RecentlyInactiveUsers;

  [Header("Stat Cards")]
  [SerializeField] private OrgStatCard[] OrgStatCards;

  [Header("Milestones")]
  [SerializeField] private OrgHomeMilestones Milestones;

  
  void Start() {
    // Each button passes its own Activity code from 0 to 4.
    PendingUsers.onClick.AddListener(() => { GoToUserTableWithFilter("Activity", new List<string>{"0"}); });
    ActiveUsers.onClick.AddListener(() => { GoToUserTableWithFilter("Activity", new List<string>{"1"}); });
    RecentlyActiveUsers.onClick.AddListener(() => { GoToUserTableWithFilter("Activity", new List<string>{"2"}); });
    RecentlyInactiveUsers.onClick.AddListener(() => { GoToUserTableWithFilter("Activity", new List<string>{"3"}); });
    InactiveUsers.onClick.AddListener(() => { GoToUserTableWithFilter("Activity", new List<string>{"4"}); });
    // UsersExercising is optional; when set it selects every code from 1 to 4.
    if (UsersExercising != null) {
      UsersExercising.onClick.AddListener(() => { GoToUserTableWithFilter("Activity", new List<string>{"1", "2", "3", "4"}); });
    }

    ShowLoader();
  }

  private void ShowLoader() {
    Loader.SetActive(true);
    LoadingGameObjects.ForEach(e => e.SetActive(false));
    // Alpha is zeroed as well so canvas-group content stays invisible while loading.
    LoadingGameObjectCanvasGroups.ForEach(e => e.alpha = 0);
  }

  public void RefreshDashboard(GetOrgStatsResponseData data) 
  {
    Torus.SetTorusData(
      data.ActiveUsers,
      data.InactiveUsers,
      data.RecentlyActiveUsers,
      data.RecentlyInactiveUsers,
      data.UsersWithNoSessions
    );

    // Cards beyond the number of stats are hidden, e.g. with four cards and three stats the fourth
    // is hidden.
    for (var i = 0; i < OrgStatCards.Length; i++) {
      var isActive = (data.OrgStats.Length > i);
      OrgStatCards[i].gameObject.SetActive(isActive);

      if (isActive) 
      {
        var statInfo = data.OrgStats[i];
        System.Action onClick = null;
        var statsLabel = statInfo.Label.ToString().ToLower();

        // Click behavior is chosen by matching the label text. Labels that match none of the cases
        // get a null onClick.
        if (statsLabel.Contains("last 30 days")) 
        {
          onClick = () => {
            GoToUserTableWithFilter("Activity", new List<string>{"1", "2", "3"});
          };
        } 
        else if (statsLabel.Contains("organization user")) 
        {
          onClick = () => { 
            GoToUserTableWithFilters(new Dictionary<string, List<string>> {
              {"Status", new List<string> {"0"}},
            });
          };
        }
        else if (statsLabel.Contains("remote"))
        {
          onClick = () => { 
            GoToUserTableWithFilters(new Dictionary<string, List<string>> {
              {"UserType", new List<string> {"external"}},
              {"Status", new List<string> {"0"}},
            });
          };
        }

        var description = "";
        
        // Only remote-user cards get an explanatory description.
        if (statsLabel.Contains("remote")) {
          description = "Remote users are accounts that are billed independently. They do not face the same restrictions as standard users.";
        }

        OrgStatCards[i].Init(statInfo.Label.ToString(), statInfo.Value, description, onClick);
      }
    }
    
    var milestones = new List<OrgHomeMilestones.Row>();
    foreach (var milestone in data.RecentMilestones) 
    {
      // Decline milestones get rows without actions.
      var actions = milestone.Id != "b2b2c_user_decline";

      var userMilestones = new List<OrgHomeMilestones.SubRow>();
      foreach (var user in milestone.Users)
      {
        userMilestones.Add(new OrgHomeMilestones.SubRow(
          user.FirstName + " " + user.LastName,
          user.Instance,
          user.Date,
          actions));
      }

      // The user's name goes into the milestone text only when exactly one user is listed.
      var username = milestone.Users.Count == 1 ? milestone.Users[0].FirstName + " " + milestone.Users[0].LastName : "";
      milestones.Add(new OrgHomeMilestones.Row(
        TableCoachUsers.FormatMilestoneText(milestone.Id, milestone.Value, username),
        userMilestones)
        );
    }
    Milestones.InitList(milestones);

    // Reverses ShowLoader once every section is filled.
    Loader.SetActive(false);
    LoadingGameObjects.ForEach(e => e.SetActive(true));
    LoadingGameObjectCanvasGroups.ForEach(e => e.alpha = 1);
  }

  private void GoToUserTableWithFilter(string key, List<string> values) {
    var filters = new Dictionary<string, List<string>>() { { key, values } };
    GoToUserTableWithFilters(filters);
  }

  private void GoToUserTableWithFilters(Dictionary<string, List<string>> filters) {
    // The table and its filters are set before the page switch.
    OrgTableSelector.SelectOrgTable(OrgDashboardOrgSectionPage.Enduser, filters);
    PagesTabSelector.SwitchPage(OrgDashboardPage.Organization);
  }
}
