/*
 * Implements a horizontal scrollbar that positions its thumb by widening a padding LayoutElement
 * to its left, not by moving the thumb itself. Pointer presses and drags become a 0–1 value, and
 * ScrollTo stores, clamps, applies and broadcasts it through OnDragScrollbar so listeners can
 * scroll their content. Optional "Left" and "Right" child buttons jump to either end.
 * SetScrubberSize sizes the thumb to the visible fraction of the content. It waits for the end of
 * a frame first if layout has not run yet, because it reads the background width from its rect.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CustomScrollbar : MonoBehaviour, IDragHandler, IPointerDownHandler
{
    private Button leftButton;
    private Button rightButton;
    private RectTransform background;
    /// <summary>
    /// Set after the first end of frame, so SetScrubberSizeInternal knows whether the background
    /// rect has been laid out.
    /// </summary>
    private bool firstFrameLoaded;

    public DragEvent OnDragScrollbar;
    public LayoutElement scrollbarPadding;
    public RectTransform scrollbar;
    public float currentValue;
    public Camera _camera;

    public CustomScrollbar()
    {
        OnDragScrollbar = new DragEvent();
    }
    
    void Awake()
    {
        Transform leftButtonObj = transform.Find("Left");
        Transform rightButtonObj = transform.Find("Right");

        if (leftButtonObj != null)
        {
            leftButton = leftButtonObj.GetComponent<Button>();
            leftButton.onClick.RemoveAllListeners();
            leftButton.onClick.AddListener(() => { ScrollTo(0); });
        }

        if (rightButtonObj != null)
        {
            rightButton = rightButtonObj.GetComponent<Button>();
            rightButton.onClick.RemoveAllListeners();
            rightButton.onClick.AddListener(() => { ScrollTo(100); });
        }

        // The thumb's parent is the track, and its width is the track length used by every
        // position calculation.
        background = scrollbar.transform.parent.GetComponent<RectTransform>();
        _camera = Camera.main;
    }

    IEnumerator Start()
    {
        yield return new WaitForEndOfFrame();

        firstFrameLoaded = true;
    }

    public void SetScrubberSize(float viewportSize, float contentSize)
    {
        StartCoroutine(SetScrubberSizeInternal(viewportSize, contentSize));
    }

    IEnumerator SetScrubberSizeInternal(float viewportSize, float contentSize)
    {
        if (!firstFrameLoaded)
        {
            yield return new WaitForEndOfFrame();
        }

        // Example: viewport 400 and content 1600 give a ratio of 0.25, so on a 200-wide track the
        // thumb gets a preferredWidth of 50.
        float ratio = (viewportSize / contentSize);
        scrollbar.GetComponent<LayoutElement>().preferredWidth = background.rect.width * ratio;
        // Reapplies the stored value so the padding is recomputed for the new thumb width.
        ScrollTo(currentValue);
    }

    public void ScrollTo(float value)
    {
        currentValue = value;
        value = Mathf.Clamp(value, 0, 1);
        MoveScrollBarTo(value);
        OnDragScrollbar.Invoke(value);
    }

    private void MoveScrollBarTo(float value)
    {
        // The free travel is the track width minus the thumb width, scaled by value: a 200 track,
        // a 50 thumb and a value of 0.5 give a padding of 100 − 25 = 75.
        float x = background.rect.width * value - scrollbar.rect.width * value;

        if (x + scrollbar.rect.width > background.rect.width)
        {
            x = background.rect.width - scrollbar.rect.width;
        }

        scrollbarPadding.preferredWidth = x;
    }

    public void OnDrag(PointerEventData eventData)
    {
        DragScrollbar(eventData);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        DragScrollbar(eventData);
    }

    [Serializable]
    public class DragEvent : UnityEvent<float>
    {
    }

    void DragScrollbar(PointerEventData eventData)
    {
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(background,
            eventData.position, _camera, out Vector2 localPoint))
        {
            // The ends are inset by half the thumb width so the thumb's centre follows the
            // pointer; InverseLerp clamps points beyond them to 0 or 1.
            float unscaledScrollValue = Mathf.InverseLerp(
                background.rect.xMin + scrollbar.rect.width / 2,
                background.rect.xMax - scrollbar.rect.width / 2,
                localPoint.x);

            ScrollTo(unscaledScrollValue);
        }
    }
}
