/*
 * Popup shown after a demo exercise, offering to start the session or go through the demo again.
 * ShowPopup wires the repeat button and picks the message by whether the next program is an
 * assessment or the debug sequence is HowToAssessment. Submit hides the popup and raises OnSubmit,
 * the repeat button resets the session through ExecuteProtocol and hides the popup with its
 * parent, and CancelFlow returns to the dashboard scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using System;
using SyleRio.Onboarding;

public class PostDemo : PopupManager
{
    [SerializeField] protected Button _showAgain;
    [SerializeField] protected ExecuteProtocol _executeProtocol;
    [SerializeField] protected GameObject _exercise;
    [SerializeField] protected TMP_Text _text;

    public Action OnDemoFinish;
    public Action OnSubmit;

    public override void ShowPopup()
    {
        // The listener is removed before it is added on each show, so each click calls ShowAgain
        // once.
        _showAgain.onClick.RemoveListener(ShowAgain);
        _showAgain.onClick.AddListener(ShowAgain);

        if (Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.IsAssessment ||
            Singleton<DataManager>.Instance.DebugSequence == DebugSequence.HowToAssessment)
        {
            _text.text = "<align=center><size=120%>Did you follow the targets?</size></align>\n\nDuring the full exercise you will be asked to identify the primary targets. " +
                "The difficulty of the exercise will fluctuate depending on your answers, so be prepared for changes in speed, duration and number of targets.\n\nAre you ready to begin or would you like to restart the demo?";
        }
        else
        {
            _text.text = "<align=center><size=120%>Did you follow the targets?</size></align>\n\nDuring the full exercise you will be asked to identify the primary targets. " +
                "Are you ready to begin the session or would you like to see the movement phase again?";
        }
        base.ShowPopup();
    }

    public override void CancelFlow(bool isResetFields = true)
    {
        // Time.timeScale is global and survives scene loads, so it is reset to normal speed before
        // leaving.
        Time.timeScale = 1;
        SceneManager.LoadScene("EndUserDashBoardScene");
    }

    private void ShowAgain()
    {
        // Resets the exercise session, then hides both this popup and its parent so the exercise
        // becomes visible again.
        _executeProtocol.ResetSession(true);
        gameObject.SetActive(false);
        PopupParent.SetActive(false);
    }

    public override void Submit()
    {
        // Hidden before OnSubmit runs; the null check lets Submit work with no subscriber.
        HidePopup(true);
        OnSubmit?.Invoke();
    }

    public void TriggerOnDemoFinish()
    {
        // Raises OnDemoFinish only when another component calls this; nothing in this class calls
        // it.
        OnDemoFinish?.Invoke();
    }
}
