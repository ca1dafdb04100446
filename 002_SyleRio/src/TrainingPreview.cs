/*
 * Preloads the training scene additively in the background and shows it as a preview when the
 * button is pressed. On enable, it polls every _preloadInterval until no scene of that name is
 * loaded, then starts the async load with activation held back and makes the button usable.
 * Pressing the button lets activation go ahead; the sceneLoaded handler sets _isPreviewLoaded, and
 * then the session of the found ExecuteProtocol is reset. On disable, a finished preview is
 * unloaded, while an unfinished load is allowed to complete and is unloaded from a sceneLoaded
 * callback.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class TrainingPreview : MonoBehaviour
{
    [Header("Preview")]
    [SerializeField] private Button _previewButton;
    [SerializeField] private GameObject _previewPlay;
    [SerializeField] private GameObject _previewLoader;
    [SerializeField] private float _preloadInterval = 0.5f;

    private ExecuteProtocol _executeProtocol;
    /// <summary>
    /// Set only by OnPreviewLoaded and cleared in UnloadPreview.
    /// </summary>
    private bool _isPreviewLoaded;
    /// <summary>
    /// True only after ShowPreview, so UpdatePreview does nothing before the button is pressed.
    /// </summary>
    private bool _isShowPreview;

    private Coroutine _previewCoroutine;
    private AsyncOperation _previewSceneAsyncOperation;
    private Coroutine _checkForPreviewPreloadCoroutine;
    private WaitForSeconds _checkForPreviewPreloadInterval;

    private void Start()
    {
        _previewButton.onClick.AddListener(ShowPreview);
        // OnEnable runs before Start, so on the first enable a wait can yield this field while it
        // is still null, which waits one frame.
        _checkForPreviewPreloadInterval = new WaitForSeconds(_preloadInterval);
    }

    private void OnEnable()
    {
        _previewButton.gameObject.SetActive(true);
        _previewButton.interactable = false;
        _previewLoader.SetActive(true);
        _previewPlay.SetActive(false);
        _checkForPreviewPreloadCoroutine = StartCoroutine(CheckForPreviewPreload());
    }

    private void OnDisable()
    {
        if(_checkForPreviewPreloadCoroutine != null)
        {
            StopCoroutine(_checkForPreviewPreloadCoroutine);
        }

        // Removed first so that a load finishing after disable does not set the flag.
        SceneManager.sceneLoaded -= OnPreviewLoaded;

        if(_previewSceneAsyncOperation == null)
        {
            return;
        }

        // A held load is let through and unloaded once sceneLoaded fires. UnloadPreviewLate reacts
        // to whichever scene loads next, without checking its name.
        if(!_isPreviewLoaded)
        {
            SceneManager.sceneLoaded += UnloadPreviewLate;
            _previewSceneAsyncOperation.allowSceneActivation = true;
            return;
        }

        UnloadPreview();
    }

    private IEnumerator CheckForPreviewPreload()
    {
        // GetSceneByName gives buildIndex -1 when no loaded scene has that name. This waits, for
        // example, while an earlier preview is still loaded.
        while(!IsReadyToPreload())
        {
            yield return _checkForPreviewPreloadInterval;
        }

        _previewButton.interactable = true;
        _previewLoader.SetActive(false);
        _previewPlay.SetActive(true);
        // Subscribed before the load starts, so its sceneLoaded is not missed.
        SceneManager.sceneLoaded += OnPreviewLoaded;
        LoadPreview();
    }

    public void UpdatePreview()
    {
        _previewCoroutine = StartCoroutine(UpdatePreviewCoroutine());
    }

    private bool IsReadyToPreload()
    {
        return SceneManager.GetSceneByName("Scenes/TrainingScene").buildIndex == -1;
    }

    private IEnumerator UpdatePreviewCoroutine()
    {
        if(!_isShowPreview)
        {
            yield break;
        }

        // Waits for sceneLoaded before looking up ExecuteProtocol, which is then cached until
        // UnloadPreview.
        yield return new WaitUntil(() => _isPreviewLoaded);

        _previewLoader.SetActive(false);

        if(_executeProtocol == null)
        {
            _executeProtocol = FindObjectOfType<ExecuteProtocol>();
        }

        _executeProtocol.ResetSession(true);
    }

    private void ShowPreview()
    {
        // Requires LoadPreview to have run; the button only becomes interactable just before it
        // does.
        _previewSceneAsyncOperation.allowSceneActivation = true;
        _previewButton.gameObject.SetActive(false);
        _previewLoader.SetActive(true);
        _isShowPreview = true;
        _previewCoroutine = StartCoroutine(UpdatePreviewCoroutine());
    }

    private void LoadPreview()
    {
        _previewButton.gameObject.SetActive(true);
        _previewLoader.SetActive(false);
        _isShowPreview = false;
        // The preview flag is set before the load starts.
        Singleton<DataManager>.Instance.TrainingSceneType = TrainingSceneType.Preview;
        _previewSceneAsyncOperation = SceneManager.LoadSceneAsync("Scenes/TrainingScene", LoadSceneMode.Additive);
        _previewSceneAsyncOperation.allowSceneActivation = false;
    }

    private void UnloadPreview()
    {
        if(_previewCoroutine != null)
        {
            StopCoroutine(_previewCoroutine);
        }

        _executeProtocol = null;
        _isPreviewLoaded = false;
        _previewSceneAsyncOperation = null;
        SceneManager.UnloadSceneAsync("Scenes/TrainingScene");
    }

    private void UnloadPreviewLate(Scene scene, LoadSceneMode loadSceneMode)
    {
        UnloadPreview();
        SceneManager.sceneLoaded -= UnloadPreviewLate;
    }

    private void OnPreviewLoaded(Scene scene, LoadSceneMode loadSceneMode)
    {
        _isPreviewLoaded = true;
    }
}
