/*
 * Shows a row or column of progress slides built from a hidden template child, and moves between
 * them by animating the layout group's leading padding. Child 0 is the template, and slide n lives
 * at child n+1, which is cloned when missing and reused otherwise. AddSlide and SetSlide fill a
 * slide's titles, tooltip, see-more popup and session progress. SetSlide(int) sets a target
 * padding, Update eases toward it each frame, and once it arrives the canvases of the other slides
 * are hidden. The arrows are shown or hidden from the current index and the slide count after each
 * change.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using SyleRio.Tooltip;
using UnityEngine.Events;

public class Carousel : MonoBehaviour
{
    /// <summary>
    /// Zero-based index of the slide the padding is moving toward or resting on.
    /// </summary>
    public int CurrentSlide = 0;
    /// <summary>
    /// Number of slides in use; it can be lower than the number of cloned children, which are then
    /// reused.
    /// </summary>
    private int TotalSlides;
    public float Speed = 5;
    /// <summary>
    /// targetPadding is the padding that puts CurrentSlide at the front; tempLerpFloat carries the
    /// eased value between frames so the int padding does not lose its fraction every step.
    /// </summary>
    float targetPadding, tempLerpFloat;

    public bool IsVertical;

    public string Title = "PHASE";
    public Button LeftArrow, RightArrow;

    /// <summary>
    /// Awake fetches this once by the IsVertical flag, so the matching layout group must be on this
    /// GameObject.
    /// </summary>
    HorizontalOrVerticalLayoutGroup layoutGroup;
    GameObject templateItem;

    public PopupDetails PopupDetails;

    private void Awake()
    {
        if (IsVertical)
        {
            layoutGroup = GetComponent<VerticalLayoutGroup>();
        }
        else
        {
            layoutGroup = GetComponent<HorizontalLayoutGroup>();
        }

        // The template is hidden and only cloned, so slide indices are one below child indices.
        templateItem = transform.GetChild(0).gameObject;
        templateItem.SetActive(false);
        TotalSlides = 0;
    }

    // Start is called before the first frame update
    void Start()
    {
        SetArrowsInteractivity();
    }

    bool isMoving;
    // Update is called once per frame
    void Update()
    {
        if (isMoving)
        {
            bool isPaddingReached = IsVertical ? layoutGroup.padding.top == targetPadding : layoutGroup.padding.left == targetPadding;
            if (!isPaddingReached)
            {
                RectOffset newPadding = new RectOffset(layoutGroup.padding.left, layoutGroup.padding.right, layoutGroup.padding.top, layoutGroup.padding.bottom);
                // Exponential ease: each frame covers Speed*deltaTime of the remaining gap, e.g.
                // Speed 5 at 60 fps closes about 8% per frame.
                tempLerpFloat = Mathf.Lerp(tempLerpFloat, targetPadding, Speed * Time.deltaTime);
                // The ease only approaches the target, so without this snap the padding would
                // never equal it and isMoving would stay true.
                if (Mathf.Abs(tempLerpFloat - targetPadding) < 0.1f)
                    tempLerpFloat = targetPadding;

                if (IsVertical)
                {
                    newPadding.top = (int)tempLerpFloat;
                }
                else
                {
                    newPadding.left = (int)tempLerpFloat;
                }
                layoutGroup.padding = newPadding;
            }
            else
            {
                isMoving = false;
                // Once the padding arrives, every slide's Canvas except the current one is
                // disabled; SetSlide re-enables them all before the next move.
                for (int i = 1; i < transform.childCount; i++)
                {
                    if (CurrentSlide != i - 1)
                        transform.GetChild(i).GetComponent<Canvas>().enabled = false;
                }
            }
        }
    }
    public void DeactiveSlidesAfterIndex(int index)
    {
        // Keeps child index+1 and those before it; e.g. index 2 hides children 4 and up.
        for (int i = index + 2; i < transform.childCount; i++)
            transform.GetChild(i).gameObject.SetActive(false);

        TotalSlides = index + 1;
        SetArrowsInteractivity();
    }

    public void Clear()
    {
        // Hides the slides after the first, then the count resets so the next AddSlide writes over
        // slide 0 again.
        DeactiveSlidesAfterIndex(0);
        TotalSlides = 0;
        SetSlide(0);
    }

    public void AddSlide(string text, int sessionsComplete, int sessionsTotal, string description, bool textOnly = false)
    {        
        // Post-increment passes the old count as the index, so the index == TotalSlides check in
        // SetSlide is already false and the count grows by one only.
        SetSlide(TotalSlides++, text, sessionsComplete, sessionsTotal, description, textOnly);
    }

    public void SetSlide(int index, string text, int sessionsComplete, int sessionsTotal,string description, bool textOnly = false)
    {
        GameObject temp;
        // Slide index exists only when childCount - 1 > index; e.g. 3 children hold slides 0 and
        // 1, so index 2 clones a new child.
        if (transform.childCount - 1 <= index)
        {
            temp = Instantiate(templateItem, transform);
        }
        else
        {
            temp = transform.GetChild(index + 1).gameObject;
        }

        // Writing one past the last slide extends the count; rewriting an existing slide leaves it
        // unchanged.
        if (index == TotalSlides)
            TotalSlides++;

        temp.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = Title + " " + (index + 1).ToString();
        temp.transform.Find("SubTitle").GetComponent<TextMeshProUGUI>().text = text != null ? text.ToUpper() : "";

        Transform tooltipHoverItem = temp.transform.Find("SubTitle/Anchor/InfoHover");
        if (tooltipHoverItem != null)
        {
            if (!string.IsNullOrWhiteSpace(description))
            {
                tooltipHoverItem.GetComponent<TooltipHoverItem>().Text = description;
                tooltipHoverItem.gameObject.SetActive(true);
            }
            else
            {
                tooltipHoverItem.gameObject.SetActive(false);
            }
        }

        Transform seeMoreButton = temp.transform.Find("SeeMore");
        if (seeMoreButton != null)
        {
            if (!string.IsNullOrWhiteSpace(description))
            {
                seeMoreButton.gameObject.SetActive(true);
                Button button = seeMoreButton.GetComponent<Button>();
                // Clearing first keeps a reused slide from also opening the popup for its old
                // contents; the lambda captures this slide's index, text and description.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() =>
                {
                    PopupDetails.ShowPopup("My Program # " + (index+1).ToString(), text, description);
                });
            }
            else
            {
                seeMoreButton.gameObject.SetActive(false);
            }

        }

        if (!textOnly)
        {
            int remaining = sessionsTotal - sessionsComplete;
            string timeRemainingText = "";
            // Zero or negative remaining, including more completed than planned, shows as
            // completed.
            if (remaining <= 0)
            {
                timeRemainingText = "Completed";
            }
            else if (remaining == 1)
            {
                timeRemainingText = "1 session remaining";
            }
            else
            {
                timeRemainingText = remaining.ToString() + " sessions remaining";
            }
            Slider slider = temp.transform.Find("Slider").GetComponent<Slider>();
            if (sessionsTotal > 0)
            {
                // Percentage done, e.g. 3 of 8 gives 37.5; a zero total skips the division.
                slider.value = ((float)sessionsComplete / (float)sessionsTotal) * 100;
            }
            else
            {
                slider.value = 0;
            }

            temp.transform.Find("Slider/SliderMask/Overlay/Text").GetComponent<TMP_Text>().text = timeRemainingText;
        }

        temp.SetActive(true);
        SetArrowsInteractivity();
    }

    // Next Slide
    public void NextSlide()
    {
        SetSlide((CurrentSlide + 1) % TotalSlides);
    }

    public void PreviousSlide()
    {
        SetSlide(((CurrentSlide - 1) < 0) ? TotalSlides - 1 : CurrentSlide - 1);
    }

    public void SetSlide(int Slide)
    {
        float sizeDelta;
        if (IsVertical)
        {
            sizeDelta = transform.GetChild(0).GetComponent<RectTransform>().sizeDelta.y;
            // Negative padding shifts the children back by whole template sizes; e.g. width 300
            // and slide 2 gives -600.
            targetPadding = Mathf.Round(-sizeDelta * Slide);
            tempLerpFloat = layoutGroup.padding.top;
        }
        else
        {
            sizeDelta = transform.GetChild(0).GetComponent<RectTransform>().sizeDelta.x;
            targetPadding = Mathf.Round(-sizeDelta * Slide);
            tempLerpFloat = layoutGroup.padding.left;
        }

        CurrentSlide = Slide;

        SetArrowsInteractivity();
        for (int i = 1; i < transform.childCount; i++)
        {
            transform.GetChild(i).GetComponent<Canvas>().enabled = true;
        }

        isMoving = true;
    }

    private void SetArrowsInteractivity()
    {
        // With a single slide both arrows are hidden; both buttons must be assigned, as Start
        // calls this unguarded.
        LeftArrow.gameObject.SetActive(CurrentSlide > 0);
        RightArrow.gameObject.SetActive(CurrentSlide < TotalSlides - 1);
    }
}
