/*
 * Drives one large answer option in a selection list. Init stores the option's title, description
 * and media URL, fills the title, and points the option's Button at Select. Selecting an option
 * first resets every option under the same parent, then shows this option's description in the
 * shared description label, applies the selected colors and sprite, and reports its index through
 * the callback. When a URL is given, the media button plays the video from the persistent data
 * folder if a file of that name is there, or fetches it through the CDN wrapper first.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class EADQuestionSelectBigOption : MonoBehaviour
{
    public bool IsOn { get; private set; }

    public Button Button;
    [Header("UI Style")]
    [SerializeField]
    public Color _colorTextSelected = new Color(0.2588235f, 0.2666667f, 0.2980392f);

    [SerializeField] 
    public Color _colorFrameSelected = new Color(1,1,1,0.5882353f);

    [Header("Setup")]
    [SerializeField]
    private Button _mediaButton;
    public Image Image;
    public TextMeshProUGUI TitleUI;
    [SerializeField]
    public Sprite _spriteFrameSelected;

    private Color _colorTextUnselected;
    private TextMeshProUGUI _descriptionUI;
    private string _title;
    private string _description;
    private string _mediaURL;

    public void Init(TextMeshProUGUI descriptionUI, string title, string description, string mediaUrl, Action<int> callback, int index)
    {
        _descriptionUI = descriptionUI;
        _title = title;
        _description = description;
        _mediaURL = mediaUrl;
        FillText();
        // Cached after FillText, so the first text child's current color is what
        // UnselectAllSiblings later restores; Init must run before Select for this to be set.
        _colorTextUnselected = gameObject.GetComponentInChildren<TextMeshProUGUI>().color;

        // Clearing first means a repeated Init leaves a single listener, bound to the latest
        // callback and index.
        Button.onClick.RemoveAllListeners();
        Button.onClick.AddListener(delegate { Select(callback, index); });
    }

    private void FillText()
    {
        TitleUI.text = _title;
        _mediaButton.onClick.RemoveAllListeners();
        if (String.IsNullOrWhiteSpace(_mediaURL))
        {
            // With no URL the first child of the media button is hidden, and the button is left
            // with no listener.
            Transform iconTransform = _mediaButton.transform.GetChild(0);
            if (iconTransform != null)
                iconTransform.gameObject.SetActive(false);
        }
        else
        {
            _mediaButton.onClick.AddListener(delegate
            {
                Action<string> showVideoPlayer = (string streamingAssetName) =>
                {
                    // Takes the first StreamVideo found, even a disabled one, and activates it
                    // before playback starts; if none exists the click does nothing.
                    var streamVideos = MiscHelper.FindObjectsOfTypeIncludingDisabled<StreamVideo>();
                    if (streamVideos.Count > 0)
                    {
                        StreamVideo streamVideo = streamVideos[0];
                        streamVideo.gameObject.SetActive(true);
                        // The coroutine runs on this option, so its lifetime is tied to this
                        // component.
                        StartCoroutine(streamVideo.PlayVideo(VideoSource.Url, streamingAssetName, true, false, true, true, true, 0f, 0f));
                    }
                };

                string videoFileName = FileHelper.ExtractFileName(_mediaURL);
                // Only the file name part of the URL is used, so two URLs ending in the same name
                // share one local file.
                string videoFilePath = Application.persistentDataPath + "/" + videoFileName;
                if (System.IO.File.Exists(videoFilePath))
                {
                    showVideoPlayer(videoFilePath);
                }
                else
                {
                    DataManager.Instance.CDNWrapper.GetObject(_mediaURL, delegate (bool success, string path)
                    {
                        if (success)
                            showVideoPlayer(path);
                        else
                            Debug.LogError("Error downloading '" + _mediaURL + "' from CDN");
                    });
                }
            });
        }
    }

    public void Select(Action<int> callback, int index)
    {
        // Runs first because the loop also resets this option; the steps below then mark it
        // selected, and the callback fires last.
        UnselectAllSiblings();
        _descriptionUI.text = _description;
        gameObject.GetComponentInChildren<TextMeshProUGUI>().color = _colorTextSelected;
        Image.overrideSprite = _spriteFrameSelected;
        Image.color = _colorFrameSelected;
        IsOn = true;

        var selectable = GetComponentInParent<Selectable>();
        if (selectable != null)
            selectable.Select();

        callback(index);
    }

    private void UnselectAllSiblings()
    {
        for (int i = 0; i < transform.parent.childCount; i++)
        {
            var iComponent = transform.parent.GetChild(i).GetComponent<EADQuestionSelectBigOption>();
            if (iComponent == null) continue;
            // Every sibling gets this option's cached text color, not its own.
            iComponent.TitleUI.color = _colorTextUnselected;
            iComponent.Image.overrideSprite = null;
            iComponent.Image.color = Color.white;
            iComponent.IsOn = false;
        }
    }
}
