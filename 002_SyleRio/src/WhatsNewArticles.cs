/*
 * Runs a news carousel. SetupArticles stores the articles, builds one step circle per article,
 * wires the previous, next and visit buttons, and prefetches each article's image into a URL-keyed
 * texture cache; blog articles first have their page fetched and parsed. Once the first article is
 * ready, SetArticle shows it and starts AutoScrollArticle, which advances at a fixed interval.
 * SetArticle fades an overlay in, swaps the content through DisplayArticle, and fades it out once
 * the image is in place. Manual navigation and disabling both stop auto-scroll, and re-enabling
 * restarts the carousel at the current article.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WhatsNewArticles : MonoBehaviour
{
    #region Private Variables

    [SerializeField] Button _articlePrevious;
    [SerializeField] Button _articleNext;
    [Header("Articles"), SerializeField] float _autoScrollArticleInterval = 5;
    [SerializeField] float _fadeDuration = 0.1f;
    [SerializeField] TMP_Text _articleTitle;
    [SerializeField] TMP_Text _articleDescription;
    [SerializeField] TMP_Text _articleButtonText;
    [SerializeField] Button _articleButton;
    [SerializeField] GameObject _articleImageGO;
    [SerializeField] Transform _stepCircleContainer;
    [SerializeField] GameObject _stepCirclePrefab;
    [SerializeField] Graphic _articleOverlay;
    List<StepCircle> _stepCircles;
    List<NewsArticleInfo> _articles;
    /// <summary>
    /// Maps MediaURL to its downloaded texture; the first download is kept and later duplicates are
    /// dropped.
    /// </summary>
    Dictionary<string, Texture2D> _articleTextureCache = new Dictionary<string, Texture2D>();
    string _currentArticleUrl;
    int _currentArticleIndex;
    /// <summary>
    /// Half the fade duration; the pause between fading the overlay in and swapping the content.
    /// </summary>
    WaitForSecondsRealtime _articleWaitForSeconds;

    Image _articleImage;
    Transform _articleImageTransform;
    AspectRatioFitter _articleImageAspectRatioFitter;
    /// <summary>
    /// Set once the first article can be shown; OnEnable only replays the carousel after this.
    /// </summary>
    bool _isArtcleLoaded = false;
    /// <summary>
    /// Handle of the running auto-scroll; null lets SetArticle start a new one.
    /// </summary>
    Coroutine _autoScrollArticle = null;
    WaitForSecondsRealtime _autoScrollArticleWaitForSeconds;

    #endregion Private Variables

    void Start()
    {
        Init();
    }

    bool isInitialized;
    /// <summary>
    /// Guarded so SetupArticles can run before Start. It caches the image components, shows the
    /// overlay, hides the arrows and clears any existing circles.
    /// </summary>
    private void Init()
    {
        if (isInitialized)
        {
            return;
        }
        isInitialized = true;

        _articleWaitForSeconds = new WaitForSecondsRealtime(_fadeDuration / 2);
        _autoScrollArticleWaitForSeconds = new WaitForSecondsRealtime(_autoScrollArticleInterval);
        _articleImage = _articleImageGO.GetComponent<Image>();
        _articleImageTransform = _articleImageGO.transform;
        _articleImageAspectRatioFitter = _articleImageGO.GetComponent<AspectRatioFitter>();
        _articleOverlay.gameObject.SetActive(true);
        _articlePrevious.gameObject.SetActive(false);
        _articleNext.gameObject.SetActive(false);
        _stepCircleContainer.ClearAllChildren(0);
    }

    private void OnEnable()
    {
        if (_isArtcleLoaded)
        {
            StartCoroutine(SetArticle(_currentArticleIndex, true));
        }
    }

    private void OnDisable()
    {
        if(_autoScrollArticle != null)
        {
            StopCoroutine(_autoScrollArticle);
            _autoScrollArticle = null;
        }
    }

    public void SetupArticles(List<NewsArticleInfo> articles)
    {
        Init();

        _articles = articles;
        // The first article's type picks the flow: for a blog, display waits until its page is
        // fetched and parsed; otherwise the current article is shown right away.
        bool isBlog = _articles.Count > 0 && _articles[0].Type.ToLower().Contains("sylerio blog");
        SetStepCircles(_articles.Count);

        // The arrows only appear when there are at least two articles.
        if (_articles.Count > 1)
        {
            _articlePrevious.onClick.AddListener(() =>
            {
                SetArticleIndex(_currentArticleIndex - 1);
            });
            _articleNext.onClick.AddListener(() =>
            {
                SetArticleIndex(_currentArticleIndex + 1);
            });
            _articlePrevious.gameObject.SetActive(true);
            _articleNext.gameObject.SetActive(true);
        }
        _articleButton.onClick.AddListener(() =>
        {
            // Reads _currentArticleUrl at click time, so the button follows the displayed article.
            OpenURL.OpenStatic(_currentArticleUrl);
        });

        for (int i = 0; i < _articles.Count; i++)
        {
            // Per-iteration copy so each callback writes to its own list slot.
            int index = i;
            if (_articles[index].Type.ToLower().Contains("sylerio blog"))
            {
                Singleton<DataManager>.Instance.RunGetCoroutineNonAPI<string>(_articles[index].URL, (string content) =>
                {
                    // The parsed blog replaces the list entry before its image is cached.
                    _articles[index] = NewsArticle.ParseBlog(_articles[index].URL, content, true);
                    CacheArticleImage(index);
                });
            }
            else
            {
                CacheArticleImage(index);
            }
        }

        if (!isBlog)
        {
            _isArtcleLoaded = true;
            StartCoroutine(SetArticle(_currentArticleIndex, true));
        }
    }

    private void CacheArticleImage(int index)
    {
        // With no image there is nothing to cache, but index 0 still triggers the first display.
        if (string.IsNullOrWhiteSpace(_articles[index].MediaURL))
        {
            // The first article still marks the carousel loaded when it has no image.
            if (index == 0)
            {
                _isArtcleLoaded = true;
                // Coroutines cannot start on an inactive object, so when hidden the first article
                // is displayed directly with zero fade time.
                if (gameObject.activeInHierarchy)
                {
                    StartCoroutine(SetArticle(_currentArticleIndex, true));
                }
                else
                {
                    _articleOverlay.CrossFadeAlpha(1, 0, true);
                    DisplayArticle(_articles[index], 0);
                }
            }
            return;
        }
        Singleton<DataManager>.Instance.RunGetCoroutineNonAPI<Texture2D>(_articles[index].MediaURL, (Texture2D response) =>
        {
            // The same URL may already have been cached by an earlier response or by
            // DisplayArticle's own fetch.
            if (!_articleTextureCache.ContainsKey(_articles[index].MediaURL))
            {
                _articleTextureCache.Add(_articles[index].MediaURL, response);
            }

            // Only the first article's image gates the first display; the others only fill the
            // cache.
            if (index == 0)
            {
                _isArtcleLoaded = true;
                if(gameObject.activeInHierarchy)
                {
                    StartCoroutine(SetArticle(_currentArticleIndex, true));
                }
                else
                {
                    _articleOverlay.CrossFadeAlpha(1, 0, true);
                    DisplayArticle(_articles[index], 0);
                }
            }
        });
    }

    private void SetStepCircles(int nbOfCircles)
    {
        _stepCircleContainer.ClearAllChildren(0);
        _stepCircles = new List<StepCircle>();
        // A single article gets no circles, so _stepCircles stays empty.
        if (nbOfCircles > 1)
        {
            for (int i = 0; i < nbOfCircles; i++)
            {
                StepCircle stepCircle = Instantiate(_stepCirclePrefab, _stepCircleContainer).GetComponent<StepCircle>();
                // Clicking a circle jumps to its index and stops auto-scroll.
                stepCircle.Init(i, (int value) =>
                {
                    SetArticleIndex(value);
                });
                _stepCircles.Add(stepCircle);
            }
            _stepCircles[0].SetActive(true, _fadeDuration);
        }

        Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(_stepCircleContainer);
    }

    /// <summary>
    /// Manual changes stop auto-scroll; AutoScrollArticle passes true so that it keeps running.
    /// </summary>
    private void SetArticleIndex(int index, bool isAutoScroll = false)
    {
        if (!isAutoScroll && _autoScrollArticle != null)
        {
            StopCoroutine(_autoScrollArticle);
            _autoScrollArticle = null;
        }
        StartCoroutine(SetArticle(index, false, isAutoScroll));
    }

    /// <summary>
    /// Wraps out-of-range indices, so -1 goes to the last article and Count goes to 0. Nothing
    /// happens if the requested index equals the current one, unless isFirstSetup is true.
    /// </summary>
    private IEnumerator SetArticle(int index, bool isFirstSetup, bool isAutoScroll = false)
    {
        // First setup also starts auto-scroll when none is running.
        if(isFirstSetup && _autoScrollArticle == null)
        {
            _autoScrollArticle = StartCoroutine(AutoScrollArticle());
        }

        if (_articles.Count > 0 && (_currentArticleIndex != index || isFirstSetup))
        {
            if (index < 0)
            {
                index = _articles.Count - 1;
            }
            else if (index >= _articles.Count)
            {
                index = 0;
            }

            if (!isFirstSetup)
            {
                int oldIndex = _currentArticleIndex;
                _stepCircles[oldIndex].SetActive(false, _fadeDuration);
            }
            // Guards the single-article case, where no circles exist.
            if(_stepCircles.Count > index)
            {
                _stepCircles[index].SetActive(true, _fadeDuration);
            }
            _currentArticleIndex = index;

            // Auto-scroll fades in over the full duration and manual changes over half; the
            // fade-out takes twice that. With 0.1: auto fades 0.1 in and 0.2 out, manual 0.05 in
            // and 0.1 out. The wait before the swap is always half of _fadeDuration.
            float animationDuration = isAutoScroll ? _fadeDuration : _fadeDuration / 2;
            if (!isFirstSetup)
            {
                _articleOverlay.CrossFadeAlpha(1, animationDuration, true);
                yield return _articleWaitForSeconds;
                DisplayArticle(_articles[index], animationDuration * 2);
            }
            else
            {
                // First display sets the overlay opaque instantly, with no wait before the swap.
                _articleOverlay.CrossFadeAlpha(1, 0, true);
                DisplayArticle(_articles[index], animationDuration * 2);
            }
        }
    }

    private void DisplayArticle(NewsArticleInfo article, float animationDuration)
    {
        _articleTitle.text = article.Title;
        _articleDescription.text = article.Description;
        _currentArticleUrl = article.URL;
        _articleButtonText.text = article.VisitText;

        // The overlay fades out only once an image is in place; uncached images are fetched and
        // cached first.
        if (!string.IsNullOrWhiteSpace(article.MediaURL))
        {
            if (!_articleTextureCache.ContainsKey(article.MediaURL))
            {
                try
                {
                    Singleton<DataManager>.Instance.RunGetCoroutineNonAPI<Texture2D>(article.MediaURL, (Texture2D response) =>
                    {
                        if (!_articleTextureCache.ContainsKey(article.MediaURL))
                        {
                            _articleTextureCache.Add(article.MediaURL, response);
                        }
                        NewsArticle.FitImageToThumbnail(_articleImage, _articleImageTransform, _articleImageAspectRatioFitter, response);
                        _articleOverlay.CrossFadeAlpha(0, animationDuration, true);
                    });
                }
                catch { }
            }
            else
            {
                NewsArticle.FitImageToThumbnail(_articleImage, _articleImageTransform, _articleImageAspectRatioFitter, _articleTextureCache[article.MediaURL]);
                _articleOverlay.CrossFadeAlpha(0, animationDuration, true);
            }
        }
        else
        {
            _articleOverlay.CrossFadeAlpha(0, animationDuration, true);
        }
    }

    private IEnumerator AutoScrollArticle()
    {
        // With fewer than two articles the coroutine ends immediately.
        if (_articles.Count > 1)
        {
            while (true)
            {
                // A realtime wait, so auto-scroll timing ignores Time.timeScale.
                yield return _autoScrollArticleWaitForSeconds;
                SetArticleIndex(_currentArticleIndex + 1, true);
            }
        }
    }
}
