using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One user's program queue: the programs still to come, in order (ListReordering), and the
/// Guided Program switch. The queue is read from the server on show. Saving is done by the owner
/// through UpdatePrograms (isAfterProgramSkip, done callback); skipping saves first, then moves
/// the user on to the next program.
/// </summary>
public class PopupAssignPrograms : PopupManager
{
    [Header("Programs")]
    public PopupConfirm PopupConfirm;
    public ListReordering ListReordering;
    public Toggle GuidedProgram;
    public GameObject SubmitLoader;
    [SerializeField] private TMP_Text _titleText;
    [SerializeField] private TMP_Text _namesText;
    [SerializeField] private Button _skipProgramButton;

    public Action<bool, Action<bool>> UpdatePrograms;

    /// <summary>
    /// The sequence number of the user's current program; the programs before it are done.
    /// </summary>
    [HideInInspector] public int UserCurNTpIndex = 1;

    private string _userId;
    private Action _onDone;
    private List<string> _allPrograms = new List<string>();

    public override void Awake()
    {
        base.Awake();

        if (_skipProgramButton != null)
        {
            _skipProgramButton.onClick.AddListener(SkipProgram);
        }
    }

    /// <param name="onDone">Runs after the user was moved to the next program, so the owner can
    /// refresh.</param>
    public void ShowPopup(bool isTrainer, List<string> names, List<OrgInfoProgram> programs, string userId, Action onDone)
    {
        _userId = userId;
        _onDone = onDone;
        _allPrograms = programs.Select(e => e.sTitle).ToList();

        base.ShowPopup();

        _titleText.text = isTrainer ? "SELECTED TRAINER" : "SELECTED USER";
        _namesText.text = string.Join("\n", names);

        UserCurNTpIndex = 1;
        GuidedProgram.isOn = false;
        ListReordering.Init(_allPrograms, new List<string>());
        LoadUserPrograms();
    }

    /// <summary>
    /// The queue is the user's programs from the current one on, by sequence.
    /// </summary>
    private void LoadUserPrograms()
    {
        SubmitLoader.SetActive(true);
        Singleton<DataManager>.Instance.RunGetCoroutine<OrgUserPrograms>("admin/GetUserPrograms&User=" + _userId, (OrgUserPrograms response) =>
        {
            SubmitLoader.SetActive(false);
            if (response.Result != "Success" || response.Data == null)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "The programs of this user could not be loaded", 8f);
                return;
            }

            UserCurNTpIndex = Mathf.Max(1, response.Data.iCurNTp);
            GuidedProgram.isOn = response.Data.IsGuidedProgram;

            List<string> queue = (response.Data.NTPs ?? new OrgNTP[0])
                .Where(e => GetSequence(e) >= UserCurNTpIndex)
                .OrderBy(e => GetSequence(e))
                .Select(e => e.sTitle)
                .ToList();
            ListReordering.Init(_allPrograms, queue);
        },
        (UnityEngine.Networking.UnityWebRequest error) =>
        {
            SubmitLoader.SetActive(false);
            NotificationsManager.ShowNotification(NotificationType.ERROR, "The programs of this user could not be loaded", 8f);
        });
    }

    private int GetSequence(OrgNTP program)
    {
        return int.TryParse(program.Seq, out int sequence) ? sequence : 0;
    }

    /// <summary>
    /// The owner closes the popup on success; either way the loader goes and the buttons come back.
    /// </summary>
    public override void Submit()
    {
        if (UpdatePrograms == null)
        {
            PostSubmit();
            return;
        }

        UpdatePrograms(false, (bool isDone) =>
        {
            SubmitLoader.SetActive(false);
            PostSubmit();
        });
    }

    /// <summary>
    /// The queue is saved first, so the skip moves the user along the queue shown here.
    /// </summary>
    private void SkipProgram()
    {
        if (UpdatePrograms == null)
        {
            return;
        }

        UpdatePrograms(true, (bool isSaved) =>
        {
            if (!isSaved)
            {
                SubmitLoader.SetActive(false);
                return;
            }

            SubmitLoader.SetActive(true);
            StartCoroutine(Singleton<DataEditManager>.Instance.SkipToProgram(_userId, (bool isSuccess) =>
            {
                SubmitLoader.SetActive(false);
                if (isSuccess)
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The user has been moved to the next program", 8f);
                    _onDone?.Invoke();
                    LoadUserPrograms();
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "The user could not be moved to the next program", 8f);
                }
            }));
        });
    }
}
