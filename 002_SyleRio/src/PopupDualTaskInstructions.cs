/*
 * Fills an instructions popup for a dual task from a DualTaskInstructions setup: name and text, an
 * optional answer-method title, free text with optional alignment, and lists of pills, match rows
 * and icons cloned from hidden templates. An optional image or video is fetched from the CDN and
 * shown when it arrives. Showing the popup forces the background fade to black and stores the
 * callback. Submit hides the popup, restores the fade color and runs the callback, while
 * cancelling exits the exercise as incomplete.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;

public class PopupDualTaskInstructions : PopupManager
{
    /// <summary>
    /// Maps an icon type string from the setup to the sprite shown for it; the list is filled in
    /// the inspector.
    /// </summary>
    [Serializable]
    public struct IconList
    {
        public string Type;
        public Sprite Sprite;
    }

    [SerializeField] private TextMeshProUGUI _dualTaskName;
    [SerializeField] private TextMeshProUGUI _instructions;
    [SerializeField] private TextMeshProUGUI _answerMethodTitle;
    [SerializeField] private TextMeshProUGUI _textInstructions;
    [SerializeField] private StreamVideo _video;
    [SerializeField] private Image _image;
    [SerializeField] private Transform _pill;
    [SerializeField] private Transform _match;
    [SerializeField] private Sprite _pillMatchSprite;
    [SerializeField] private Sprite _pillNoMatchSprite;
    [SerializeField] private Color _pillMatchColor;
    [SerializeField] private Color _pillNoMatchColor;
    [SerializeField] private Image _blackFade;
    [SerializeField] private LayoutHelper _layoutHelper;
    [SerializeField] private ExerciseManager _exerciseManager;
    [SerializeField] private Transform _methodIcon;
    [SerializeField] private List<IconList> _iconSpriteList;

    /// <summary>
    /// Set on each ShowPopup and invoked by Submit.
    /// </summary>
    private Action _onSubmit;
    /// <summary>
    /// Fade color saved before it is forced to black, and restored in Submit.
    /// </summary>
    private Color _defaultFadeColor;
    /// <summary>
    /// True while the extra 45 of top padding is applied, so it is added and removed only once
    /// each.
    /// </summary>
    private bool _titlePaddingAdded;

    public void ShowPopup(DualTaskInstructions setup, Action onSubmit)
    {
        _defaultFadeColor = _blackFade.color;
        _blackFade.color = Color.black;
        _dualTaskName.text = setup.Name;
        _instructions.text = setup.InstructionText;

        if (setup.ShowAnswerMethodTitle)
        {
            _answerMethodTitle.text = setup.AnswerMethodTitle;
            _answerMethodTitle.gameObject.SetActive(true);
            if (_titlePaddingAdded)
            {
                _answerMethodTitle.transform.parent.GetComponent<VerticalLayoutGroup>().padding.top -= 45;
                _titlePaddingAdded = false;
            }
        }
        if (!setup.ShowAnswerMethodTitle)
        {
            _answerMethodTitle.gameObject.SetActive(false);
            // Adds 45 to the top padding in place of the hidden title, once; it is removed when
            // the title is shown again.
            if (!_titlePaddingAdded)
            {
                _answerMethodTitle.transform.parent.GetComponent<VerticalLayoutGroup>().padding.top += 45;
                _titlePaddingAdded = true;
            }
        }

        // Hidden for null or whitespace text; the text is still set, with null turned into an
        // empty string.
        _textInstructions.gameObject.SetActive(!string.IsNullOrWhiteSpace(setup.AnswerMethodText));
        _textInstructions.text = setup.AnswerMethodText ?? "";

        if (!string.IsNullOrWhiteSpace(setup.AnswerMethodTextAlignment))
        {
            TextAlignmentOptions alignment;
            // If the string is not an enum name, TryParse leaves alignment at the enum's default
            // value, which is still assigned.
            Enum.TryParse(setup.AnswerMethodTextAlignment, out alignment);
            _textInstructions.alignment = alignment;
        }

        if (setup.AnswerMethodPills != null)
        {
            // Each pill is a copy of the hidden _pill template placed beside it: child 0 is the
            // colored background holding the pill label, and child 1 is the description. The Color
            // string is read as an HTML color, such as #RRGGBB or a named color.
            for (int i = 0; i < setup.AnswerMethodPills.Length; i++)
            {
                GameObject pill = Instantiate(_pill.gameObject, _pill.transform.parent);
                GameObject background = pill.transform.GetChild(0).gameObject;
                Color bgColor;
                ColorUtility.TryParseHtmlString(setup.AnswerMethodPills[i].Color, out bgColor);
                background.GetComponent<Image>().color = bgColor;
                background.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = setup.AnswerMethodPills[i].PillText;
                pill.transform.GetChild(1).gameObject.GetComponent<TextMeshProUGUI>().text = setup.AnswerMethodPills[i].Text;
                pill.SetActive(true);
            }
        }

        if (setup.AnswerMethodMatch != null)
        {
            for (int i = 0; i < setup.AnswerMethodMatch.Length; i++)
            {
                GameObject match = Instantiate(_match.gameObject, _match.transform.parent);
                Transform background = match.transform.GetChild(0);
                Image icon = background.GetChild(0).GetComponent<Image>();

                // Only the exact strings "green" and "match", after trimming spaces, choose the
                // match color and sprite; anything else, including other casing, uses the no-match
                // ones.
                if (setup.AnswerMethodMatch[i].Color.Trim() == "green") icon.color = _pillMatchColor;
                else icon.color = _pillNoMatchColor;

                if (setup.AnswerMethodMatch[i].Sprite.Trim() == "match") icon.sprite = _pillMatchSprite;
                else icon.sprite = _pillNoMatchSprite;

                background.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text = setup.AnswerMethodMatch[i].PillText;
                match.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text = setup.AnswerMethodMatch[i].Description;
                match.SetActive(true);
            }
        }

        // ?.Length > 0 is false for a null array, so the icon row is left untouched when there are
        // no icons.
        if (setup.AnswerMethodIcons?.Length > 0)
        {
            foreach (DualTaskInstructionsAnswerIcons icon in setup.AnswerMethodIcons)
            {
                // IconList is a struct, so found or not found is carried as a nullable; icon types
                // with no entry in _iconSpriteList get no row.
                int iconIndex = _iconSpriteList.FindIndex(e => e.Type == icon.Icon);
                IconList? iconSprite = iconIndex >= 0 ? _iconSpriteList[iconIndex] : (IconList?)null;
                if (iconSprite != null)
                {
                    GameObject icons = Instantiate(_methodIcon.gameObject, _methodIcon.parent);
                    icons.transform.GetChild(0).GetComponent<Image>().sprite = iconSprite.Value.Sprite;
                    icons.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text = icon.Text;
                    icons.SetActive(true);
                }
            }

            _methodIcon.parent.gameObject.SetActive(true);
        }

        if (!string.IsNullOrWhiteSpace(setup.InstructionMediaUrl))
        {
            // Only the "image" and "video" media types are handled; any other type shows no media.
            if (setup.InstructionMediaType == "image")
            {
                _image.gameObject.SetActive(true);

                // The image object is made visible at once, but its color is set to white only
                // when the sprite arrives.
                MediaHelper.FetchSpriteFromSource(MediaSource.CDN, setup.InstructionMediaUrl, (Sprite sprite) =>
                {
                    _image.color = Color.white;
                    _image.sprite = sprite;
                });
            }
            else if (setup.InstructionMediaType == "video")
            {
                _video.gameObject.SetActive(true);
                // The video is downloaded through the CDN wrapper and played from the returned
                // path, without loop or audio; the coroutine runs on DataManager rather than on
                // this popup.
                DataManager.Instance.CDNWrapper.GetObject(
                    setup.InstructionMediaUrl, (bool success, string path) =>
                    {
                        if (success)
                        {
                            DataManager.Instance.RunCoroutine(
                                _video.PlayVideo(
                                    UnityEngine.Video.VideoSource.Url,
                                    path, loop: false, isEnableAudio: false));
                        }
                        else
                        {
                            Debug.LogError("Error downloading video '" + setup.InstructionMediaUrl + "' from CDN");
                        }
                    });
            }
        }

        // Stored before showing; the layout is refreshed a frame later, after the clones and texts
        // have been set.
        _onSubmit = onSubmit;
        ShowPopup();
        _layoutHelper.RefreshLayoutNextFrame();
    }

    public override void Submit()
    {
        // base.Submit runs first, and the callback runs last, after the fade color is back.
        base.Submit();
        HidePopup();
        _blackFade.color = _defaultFadeColor;
        _onSubmit.Invoke();
    }

    /// <summary>
    /// Does not call the base flow and ignores isResetFields; cancelling leaves the exercise as
    /// incomplete.
    /// </summary>
    public override void CancelFlow(bool isResetFields = true)
    {
        _exerciseManager.ExitExerciseIncomplete();
    }
}
