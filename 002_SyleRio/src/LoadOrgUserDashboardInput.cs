/*
 * Search field that looks up organization users by name and opens the chosen user's end-user
 * dashboard. Each keystroke only marks a pending request. Update sends it once DebounceTime
 * seconds pass with no new keystroke, calling onValueChanged with checkDebounce false. The
 * GetUsers query returns up to seven matches. Results minus invites fill orgUsersList and the
 * autocomplete dropdown in the same order. Clicking an entry, or pressing Enter while the field
 * was focused, loads the dashboard scene for that user. Once loading starts, isLoadingDashboard
 * blocks further searches and clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;

public class LoadOrgUserDashboardInput : MonoBehaviour, IPointerClickHandler {
  public TMP_InputField input;
  public TableUsers     TableUsers;

  public AutocompleteDropdown AutocompleteDropdown;

  public GameObject ZoomIcon;
  public GameObject Loader;
  
  public float DebounceTime = 0.4f;

  private DataManager dataManager;
  
  private DateTime lastRequestDate;
  private String   lastRequest;
  private bool     runRequestOnDebounce;
  private bool     isLoadingDashboard;

  private bool allowEnter;

  private OrgUser[] orgUsersList;

  void Start()
  {
    dataManager = Singleton<DataManager>.Instance;
    input.onValueChanged.AddListener((value) => { onValueChanged(value); });
    AutocompleteDropdown.OnAutocompleteItemClicked.RemoveAllListeners();
    AutocompleteDropdown.OnAutocompleteItemClicked.AddListener(ClickAutoComplete);

    ZoomIcon.SetActive(true);
    Loader.SetActive(false);
  }

  public void OnPointerClick(PointerEventData eventData) {
    if (orgUsersList == null || orgUsersList.Length == 0) return;

    AutocompleteDropdown.TogglePanel(true);
  }

  private void onValueChanged(string text, bool checkDebounce = true) {
    text = text.ToLower().Trim();
    // Under two characters, the request is skipped and any open suggestions are cleared and
    // hidden.
    if (text.Length < 2) {
      if (AutocompleteDropdown.gameObject.activeSelf) {
        AutocompleteDropdown.FillWithItem(new List<string>());
        AutocompleteDropdown.TogglePanel(false);
      }
      return;
    }
    if (isLoadingDashboard) return;

    if (checkDebounce) {
      runRequestOnDebounce = true;
      lastRequestDate      = DateTime.Now;
      return;
    }

    lastRequest          = text;
    runRequestOnDebounce = false;
    var additionalFields = "admin/GetUsers&NumRows=7&Sort_by=asc(FirstName)&fields=FirstName,LastName&Name=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(text);

    dataManager.RunCoroutine(APIUtils.GET_API_Call<OrgUsersDataResult>(dataManager, additionalFields, data => {
      if (data.Result == "Success") {
        OrgUser[] users = data.Data.Users;
        // The field was emptied while the request ran, so no suggestions are kept.
        if (input.text.Length == 0) users = new OrgUser[0];
        // Remove invites from the list
        users = users.Where(e => !e.IsInvite).ToArray();
        orgUsersList = users;
        AutocompleteDropdown.FillWithItem(users.Select(e => e.FirstName + " " + e.LastName).ToList());
        // Panel opens only when the field still has text and there is at least one match.
        AutocompleteDropdown.TogglePanel(input.text.Length > 0 && users.Length > 0);
      }
    }, null));
  }

  private void ClickAutoComplete(string name = "", int id = 0) {
    if (isLoadingDashboard || orgUsersList == null || orgUsersList.Length == 0) return;
    // The dropdown reports an index into the same filtered array its names came from.
    OrgUser clickedUser = orgUsersList[id];
    if (clickedUser == null) return;

    ZoomIcon.SetActive(false);
    Loader.SetActive(true);
    
    isLoadingDashboard = true;

    dataManager.LoadSceneAsync("EndUserDashBoardScene", activateScene => {
      dataManager.PreviousOrgDashPage      = OrgDashboardPage.Home;
      dataManager.PreviousEnduserDashPage  = EnduserDashboardPage.Home;
      
      // The scene is activated only after FetchUserData finishes for the clicked user's instance.
      StartCoroutine(dataManager.FetchUserData(true, () => {
        activateScene();
      }, clickedUser?.Instance));
    });
  }

  private void Update() {
    if (runRequestOnDebounce) {
      // The current text equals the last sent query, so the pending request is dropped.
      // lastRequest is trimmed and lowercased; input.text is only lowercased.
      if (lastRequest == input.text.ToLower()) {
        runRequestOnDebounce = false;
      } else if ((DateTime.Now - lastRequestDate).TotalSeconds >= DebounceTime) {
        onValueChanged(input.text, false);
      }
    }

    // allowEnter holds the field's focus from the previous frame. Enter then opens the first
    // suggestion.
    if (allowEnter) {
      if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter)) {
        ClickAutoComplete("", 0);
        allowEnter = false;
        return;
      }
    }
    allowEnter = input.isFocused;
  }
}
