/*
 * Starts or restarts the exercise on submit and hides this popup, sends cancel to the end-user
 * dashboard, and raises OnDemoStart after a short delay.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PreDemo : PopupManager
{
    [SerializeField]
    protected GameObject _exercise;

    [SerializeField]
    protected ExecuteProtocol _executeProtocol;

    [SerializeField]
    protected float _triggerDemoDelay = 0.5f;

    public System.Action OnDemoStart;

    public override void CancelFlow(bool isResetFields = true)
    {
        Time.timeScale = 1f;
        SceneManager.LoadScene("EndUserDashBoardScene");
    }

    public override void Submit()
    {
        if (_exercise.activeInHierarchy)
        {
            _executeProtocol.ResetSession();
        }
        else
        {
            _exercise.SetActive(true);
        }
        gameObject.SetActive(false);
        PopupParent.SetActive(false);
        HidePopup();
    }

    public void TriggerOnDemoStart()
    {
        // Runs on the DataManager singleton, so the delay continues after Submit deactivates this
        // GameObject.
        Singleton<DataManager>.Instance.RunCoroutine(TriggerDemo());
    }

    private IEnumerator TriggerDemo()
    {
        yield return new WaitForSeconds(_triggerDemoDelay);
        OnDemoStart?.Invoke();
    }
}
