/*
 * Shows the user's training summary: last session date, session count, current program and group.
 * The values come from DataManager.AllUserInfo and are refreshed each time the component is
 * enabled. UpdateProgramQueue refetches the user's programs from the API, updates the cached
 * current program and redraws its label.
 */
using System.Linq;
using TMPro;
using UnityEngine;

public class OrgMyTraining : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _lastSessionDate;
    [SerializeField] private TMP_Text _sessionCount;
    [SerializeField] private TMP_Text _program;
    [SerializeField] private TMP_Text _group;

    private void OnEnable()
    {
        RefreshAllInfo();
    }

    private void RefreshAllInfo()
    {
        RefreshSessionInfo();
        RefreshCurrentProgram();
        RefreshGroupInfo();
    }

    private void RefreshSessionInfo()
    {
        _lastSessionDate.text = DataManager.Instance.AllUserInfo.Data.LastSessionDate.ToDateStringPretty("MMM dd, yyyy");
        _sessionCount.text = DataManager.Instance.AllUserInfo.Data.SessionNumber.ToString();
    }

    private void RefreshCurrentProgram()
    {
        // The comparison ignores case and surrounding spaces, and programs with a null Instance
        // are skipped; sCurrentNTp itself must not be null.
        var orgProgram = DataManager.Instance.OrganizationInfo.OrgPrograms
            .Where(e => e.Instance != null && e.Instance.Trim().ToLower() == DataManager.Instance.AllUserInfo.Data.sCurrentNTp.Trim().ToLower());
        if (orgProgram != null && orgProgram.Count() > 0)
        {
            _program.text = orgProgram.First().sTitle;
        }
        else
        {
            // When no program matches, the raw current-program value is shown instead of a title.
            _program.text = DataManager.Instance.AllUserInfo.Data.sCurrentNTp;
        }
    }

    public void RefreshGroupInfo()
    {
        _group.text = DataManager.Instance.AllUserInfo.Data.GroupName;
    }

    public void UpdateProgramQueue()
    {
        DataManager.Instance.RunCoroutine(APIUtils.GET_API_Call<UserProgramInfo>(DataManager.Instance, "Account/GetUserPrograms",
        delegate (UserProgramInfo value)
        {
            DataManager.Instance.AllUserInfo.Data.sCurrentNTp = value.Data.sCurrentNTp;
            DataManager.Instance.AllUserInfo.Data.iCurNTp = value.Data.iCurNTp;
            RefreshCurrentProgram();
            // The cached next-session info is cleared alongside the program update.
            DataManager.Instance.NextSessionInfo = null;
            DataManager.Instance.UserProgramInfo = value;
        }));
    }
}
