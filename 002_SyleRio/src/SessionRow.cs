/*
 * A pooled list row that shows one session mode's title and target and duration tag, highlights
 * itself and reports clicks to the list through its callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SessionRow : MonoBehaviour
{
    [SerializeField] TMP_Text _title = null;
    [SerializeField] TMP_Text _targetDuration = null;
    [SerializeField] GameObject _outline = null;
    [SerializeField] GameObject _icon = null;
    public Button Button;

    public GetOrgProgramsResponseNTe NTe { get; private set; }

    public void Init(GetOrgProgramsResponseNTe nte, Action<SessionRow> onSelect)
    {
        Button.onClick.AddListener(() =>
        {
            Select(onSelect);
        });

        NTe = nte;
        _title.text = nte.sTitle;
        // For example, 3 targets and a duration of 20 give "[3T20S]".
        _targetDuration.text = $"[{nte.iTargets}T{nte.fTrialDuration}S]";

        // Rows start unhighlighted when they are rebound.
        Unselect();
    }

    public void Select(Action<SessionRow> onSelect = null)
    {
        _outline.SetActive(true);
        _icon.SetActive(true);
        // Called without a callback, as RenderList does, it only highlights the row.
        onSelect?.Invoke(this);
    }

    public void Unselect()
    {
        _outline.SetActive(false);
        _icon.SetActive(false);
    }
}
