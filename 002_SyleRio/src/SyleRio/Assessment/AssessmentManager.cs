/*
 * Runs the results popup shown after an assessment. ShowPopup fills the score texts and meters,
 * starts caching the sequence video and selects the current page. The step circles and the next
 * and previous buttons then move between pages through the SetPage coroutine, which cross-fades a
 * CanvasGroup. Moving past the last page, or pressing close, opens the package upgrade URL and
 * submits the recorded data. On success the dashboard scene loads; on failure a popup offers to
 * resubmit, or to cache the session locally and log out to the login scene. The cached video lives
 * under persistentDataPath, and its files are deleted when the component is disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SyleRio.Assessment
{
    /// <summary>
    /// Serializable pairing of a title with the GameObject holding one page; SetPage copies Title
    /// into the shared title text when it shows that page.
    /// </summary>
    [Serializable]
    public class Page
    {
        public string Title;
        public GameObject PageGO;
    }
    
    public class AssessmentManager : MonoBehaviour
    {
        [Header("Setup")]
        [SerializeField] private RecordedDataManager _recordedDataManager;
        [SerializeField] private PopupHandleFailedSessionSubmit _failedSessionSubmitPopup;
        [SerializeField] private Page[] _pages;
        [SerializeField] private TMP_Text _title;
        [SerializeField] private Button _nextPageButton;
        [SerializeField] private Button _previousPageButton;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Button _close;
        [SerializeField] private GameObject _loadingIcon;
        [SerializeField] private Button _exportData;
        [SerializeField] private float _fadeDuration = 0.1f;
        /// <summary>
        /// Divisor for the targets meter; a score equal to this value fills the meter to its upper
        /// margin.
        /// </summary>
        [SerializeField] private int _maxTargets = 4;
        /// <summary>
        /// Divisor for the duration meter, used the same way as _maxTargets.
        /// </summary>
        [SerializeField] private int _maxDuration = 8;
        /// <summary>
        /// Margin left empty at both ends of each meter. With 0.1, a score of 0 fills 0.1 and a
        /// score at the maximum fills 0.9.
        /// </summary>
        [SerializeField] private float meterOffset = 0.1f;
        
        
        [Header("Step Circle")]
        [SerializeField] private Transform _stepCircleContainer;
        [SerializeField] private GameObject _stepCirclePrefab;
        
        [Header("Results")]
        [SerializeField] private TMP_Text _targetsText;
        [SerializeField] private TMP_Text _durationText;
        [SerializeField] private TMP_Text _speedText;
        [SerializeField] private Image _targetsMeter;
        [SerializeField] private Image _durationMeter;
        
        [Header("Sequence")]
        [SerializeField] private AssessmentSequence _assessmentSequence;

        private DataManager _dataManager;
        /// <summary>
        /// Index of the shown page, starting at 0. SetPage sets it past the last index when it
        /// hands off to the finish flow.
        /// </summary>
        private int _currentPage;
        private List<StepCircle> _stepCircles;
        /// <summary>
        /// Local file path of the downloaded sequence video, set only after CacheVideo succeeds;
        /// OnDisable resets it to an empty string.
        /// </summary>
        public string CachedSequenceVideoUrl { get; private set; }
        private string _mediaCacheDir;
        
        
        private void Start()
        {
            _dataManager = DataManager.Instance;
            // The trailing slash lets file names be appended directly, and makes
            // Path.GetDirectoryName in CacheVideo return this folder itself.
            _mediaCacheDir = Application.persistentDataPath + "/Media/Assessment/";
            
            // The delegates read _currentPage when clicked rather than when added, so each click
            // steps from the page currently shown.
            _nextPageButton.onClick.AddListener(delegate { SetPage(_currentPage + 1); });
            _previousPageButton.onClick.AddListener(delegate { SetPage(_currentPage - 1); });
            _exportData.onClick.AddListener(ExportDataCSV);
            // The export button is shown only when ShortcutSwitchBeta.IsBetatester(false) returns
            // true.
            _exportData.gameObject.SetActive(ShortcutSwitchBeta.IsBetatester(false));
            // Creates one step circle per page; SetStepCircles creates none when there are fewer
            // than two pages.
            SetStepCircles(_pages.Length);
            
            PointerCursor.Instance.AssignHoverEvent(_nextPageButton, _previousPageButton, _close, _exportData);
        }

        
        /// <summary>
        /// Deletes only the files directly inside the media cache folder; subfolders and the folder
        /// itself stay.
        /// </summary>
        private void OnDisable()
        {
            if (Directory.Exists(_mediaCacheDir))
            {
                DirectoryInfo mediaCacheDirInfo = new DirectoryInfo(_mediaCacheDir);

                foreach (FileInfo file in mediaCacheDirInfo.GetFiles())
                {
                    file.Delete(); 
                }
            }

            CachedSequenceVideoUrl = "";
        }


        public void ShowPopup(int targets, int duration, float speed)
        {
            gameObject.SetActive(true);
            transform.parent.gameObject.SetActive(true);
            // Close runs the same finish steps as moving past the last page: open the upgrade URL,
            // then submit the session.
            _close.onClick.AddListener(delegate
            {
                OpenUpgradePage();
                SaveSession();
            });
            
            _recordedDataManager.SaveOpenTraining(false, null);
            _recordedDataManager.FormatCapturedData();
            
            _targetsText.text = targets.ToString();
            _durationText.text = duration.ToString();
            // Whole speeds print without decimals and others with two: 3 gives "3", 2.5 gives
            // "2.50".
            _speedText.text = string.Format(speed % 1 == 0 ? "{0:0}" : "{0:0.00}", speed);
            // Scales the score into the space between the two margins. With targets 2, _maxTargets
            // 4 and meterOffset 0.1: 2 / 4 * 0.8 + 0.1 = 0.5.
            _targetsMeter.fillAmount = (float) targets / _maxTargets * (1f - meterOffset * 2) + meterOffset;
            _durationMeter.fillAmount = (float)duration / _maxDuration * (1f - meterOffset * 2) + meterOffset;
            
            // The download runs alongside page display; a blank URL skips caching and leaves
            // CachedSequenceVideoUrl as it was.
            if (!string.IsNullOrWhiteSpace(_assessmentSequence.SequenceVideoUrl))
                StartCoroutine(CacheVideo(_assessmentSequence.SequenceVideoUrl));
            
            // Overwrites the third page's title, and only when at least three pages exist.
            if (_pages.Length > 2) _pages[2].Title = "Your Personally Optimized Training Program Is Now Ready!";
            
            StartCoroutine(SetPage(_currentPage, false));
        }


        /// <summary>
        /// Clears the container before rebuilding. Each circle gets its index and the
        /// single-argument SetPage, so clicking a circle switches to its page with the fade. The
        /// first circle starts highlighted to match page 0.
        /// </summary>
        private void SetStepCircles(int nbOfCircles)
        {
            _stepCircleContainer.ClearAllChildren(0);
            _stepCircles = new List<StepCircle>();

            if (nbOfCircles > 1)
            {
                for (int i = 0; i < nbOfCircles; i++)
                {
                    StepCircle stepCircle = Instantiate(_stepCirclePrefab, _stepCircleContainer).GetComponent<StepCircle>();
                    stepCircle.Init(i, SetPage);
                    _stepCircles.Add(stepCircle);
                }

                _stepCircles[0].SetActive(true, _fadeDuration);
            }
            
            // Runs even when no circles were created.
            PointerCursor.Instance.AssignHoverEventsToChildren(_stepCircleContainer);
        }


        /// <summary>
        /// Entry point for buttons and step circles; always plays the fade.
        /// </summary>
        private void SetPage(int pageIndex)
        {
            StartCoroutine(SetPage(pageIndex, true));
        }
        
        
        /// <summary>
        /// Handles three cases in order. An index past the last page triggers the finish flow (with
        /// three pages, Next on page 2 asks for 3 and finishes). Empty, same-page and negative
        /// requests do nothing. Otherwise it switches pages, with or without a fade.
        /// </summary>
        private IEnumerator SetPage(int pageIndex, bool isPlayAnimation)
        {
            if (pageIndex >= _pages.Length)
            {
                _currentPage = pageIndex;
                OpenUpgradePage();
                SaveSession();
                yield break;
            }
            if (_pages.Length == 0 || _currentPage == pageIndex || pageIndex < 0 || pageIndex >= _pages.Length) yield break;

            int oldPageIndex = _currentPage;
            // With a single page this line is never reached: index 0 equals _currentPage, and any
            // higher index takes the finish branch. The empty circle list is therefore never
            // indexed.
            _stepCircles[oldPageIndex].SetActive(false, _fadeDuration);
            _stepCircles[pageIndex].SetActive(true, _fadeDuration);

            // Set before the fade starts, so a click during the animation steps from the new page.
            _currentPage = pageIndex;
            
            if (isPlayAnimation)
            {
                float elapsedTime = 0f;
                // Each half of the fade takes _fadeDuration / 2, which is 0.05 s by default.
                // Unscaled time keeps the fade running whatever Time.timeScale is.
                while (elapsedTime < _fadeDuration / 2f)
                {
                    _canvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsedTime / (_fadeDuration / 2f));
                    elapsedTime += Time.unscaledDeltaTime;
                    yield return null;
                }

                // The loop stops before alpha reaches its end value, so it is snapped to exactly 0
                // here, and to 1 after the fade-in.
                _canvasGroup.alpha = 0f;
            
                _pages[oldPageIndex].PageGO.SetActive(false);
                _title.text = _pages[pageIndex].Title;
                _pages[pageIndex].PageGO.SetActive(true);
                // The previous button is hidden on the first page. The next button stays, because
                // going past the last page finishes the assessment.
                _previousPageButton.gameObject.SetActive(pageIndex > 0);
                
                elapsedTime = 0f;
                while (elapsedTime < _fadeDuration / 2f )
                {
                    _canvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsedTime / (_fadeDuration / 2f));
                    elapsedTime += Time.unscaledDeltaTime;
                    yield return null;
                }

                _canvasGroup.alpha = 1f;
            }
            else
            {
                _pages[oldPageIndex].PageGO.SetActive(false);
                _title.text = _pages[pageIndex].Title;
                _pages[pageIndex].PageGO.SetActive(true);
                _previousPageButton.gameObject.SetActive(pageIndex > 0);
            }
        }
        
        
        /// <summary>
        /// Downloads the whole body into memory, then writes it to the cache folder under the URL's
        /// file name. On a network or HTTP error it only logs, and CachedSequenceVideoUrl keeps its
        /// previous value.
        /// </summary>
        private IEnumerator CacheVideo(string url)
        {
            UnityWebRequest request = UnityWebRequest.Get(url);
            
            yield return request.SendWebRequest();
            
            if (request.isNetworkError || request.isHttpError)
            {
                Debug.LogError(request.error);
            }
            else
            {
                if (!Directory.Exists(_mediaCacheDir))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_mediaCacheDir));
                }

                // A URL ending in "/clip.mp4" is stored as _mediaCacheDir + "clip.mp4".
                CachedSequenceVideoUrl = _mediaCacheDir + Path.GetFileName(url);
                File.WriteAllBytes(CachedSequenceVideoUrl, request.downloadHandler.data);
            }
        }
        
        
        /// <summary>
        /// Does nothing when the user's PackageUpgradeURL is blank.
        /// </summary>
        private void OpenUpgradePage()
        {
            //Open upgrade page
            if (!string.IsNullOrWhiteSpace(DataManager.Instance.AllUserInfo.Data.PackageUpgradeURL))
                OpenURL.OpenStatic(DataManager.Instance.AllUserInfo.Data.PackageUpgradeURL);
        }
        
        
        /// <summary>
        /// Locks navigation and close while the submission runs. On success it fetches dashboard
        /// data and passes ReturnToDashboard as the callback. On failure the buttons stay locked,
        /// and the popup decides what happens next.
        /// </summary>
        private void SaveSession()
        {
            _loadingIcon.SetActive(true);
            _previousPageButton.interactable = false;
            _nextPageButton.interactable = false;
            _close.interactable = false;
            _recordedDataManager.SubmitRecordedData(delegate(bool isSuccessful)
            {
                if (isSuccessful)
                {
                    StartCoroutine(_dataManager.GetEnduserDashboardData(ReturnToDashboard));
                    return;
                }

                _loadingIcon.SetActive(false);
                
                // Retry calls this method again, so the popup re-enters the same flow.
                _failedSessionSubmitPopup.ResubmitSession = SaveSession;
                _failedSessionSubmitPopup.CacheSession = delegate
                {
                    // Caching clears the admin state and dashboard page memory and logs out, then
                    // restores normal time scale before the login scene loads.
                    _recordedDataManager.CacheSession(delegate
                    {
                        //Return to login screen
                        DataManager.Instance.PreviousOrgDashPage = OrgDashboardPage.Home;
                        DataManager.Instance.PreviousEnduserDashPage = EnduserDashboardPage.Home;
                        DataManager.Instance.AdminUserAuthData = null;
                        DataManager.Instance.AdminUserInfo = null;
                        DataManager.Instance.Logout(false);
                        Time.timeScale = 1f;
                        SceneManager.LoadScene("LoginScene");
                    });
                };
                _failedSessionSubmitPopup.ShowPopup();
            });
        }


        /// <summary>
        /// Virtual, so subclasses can send the user elsewhere after a successful submit. It
        /// restores Time.timeScale to 1 before loading.
        /// </summary>
        protected virtual void ReturnToDashboard()
        {
            Time.timeScale = 1f;
            SceneManager.LoadScene("EndUserDashBoardScene");
        }
        
        
        /// <summary>
        /// Builds a timestamped CSV name and encodes the session CSV as ASCII, so characters
        /// outside ASCII become '?'. It writes to the Windows Downloads known folder, or
        /// $HOME/Downloads elsewhere. If that write throws, it writes to persistentDataPath
        /// instead; a failure there is not caught. It then opens the file and shows a notification.
        /// </summary>
        private void ExportDataCSV()
        {
            _loadingIcon.SetActive(true);
            _exportData.interactable = false;

            string fileName = "VELVOLIO-Assessment-Export-" + DateTime.Now.ToString("MM_dd_yyyy_HH_mm_ss") + ".csv";
            byte[] csvByteArray = System.Text.Encoding.ASCII.GetBytes(_recordedDataManager.GetSessionDataCSV());
            string path;

            if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
            {
                path = KnownFolders.GetPath(KnownFolder.Downloads) + "/" + fileName;
            }
            else
            {
                path = System.Environment.GetEnvironmentVariable("HOME") + "/Downloads/" + fileName;
            }

            try
            {
                File.WriteAllBytes(path, csvByteArray);
            }
            catch (Exception)
            {
                path = Application.persistentDataPath + "/" + fileName;
                File.WriteAllBytes(path, csvByteArray);
            }

            OpenURL.OpenStatic(path);
            NotificationsManager.ShowNotification(NotificationType.SUCCESS, 
                "The exported document has been saved to your Downloads folder.", 8f);
            _loadingIcon.SetActive(false);
            _exportData.interactable = true;
        } 
    }
}
