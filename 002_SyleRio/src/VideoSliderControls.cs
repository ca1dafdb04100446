/*
 * Shows video progress as the image fill, current frame over frameCount, each frame. A press or
 * drag seeks by mapping the pointer's x across the bar's width to that fraction of all frames.
 * StreamVideo's Awake assigns both references.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Video;

public class VideoSliderControls : MonoBehaviour, IDragHandler, IPointerDownHandler
{
    [HideInInspector]
    public Image ProgressBar;
    [HideInInspector]
    public VideoPlayer VideoPlayer;

    private void Update()
    {
        if(VideoPlayer.frameCount > 0)
        {
            ProgressBar.fillAmount = (float)VideoPlayer.frame / (float)VideoPlayer.frameCount;
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        SkipVideo(eventData);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        SkipVideo(eventData);
    }

    void SkipVideo(PointerEventData eventData)
    {
        Vector2 localPoint;
        if(RectTransformUtility.ScreenPointToLocalPointInRectangle(ProgressBar.rectTransform, eventData.position, null, out localPoint))
        {
            // InverseLerp clamps to 0 to 1. For example, a quarter of the way across a 400-frame
            // video seeks to frame 100.
            float pct = Mathf.InverseLerp(ProgressBar.rectTransform.rect.xMin, ProgressBar.rectTransform.rect.xMax, localPoint.x);
            SkipToPercent(pct);
        }
    }

    private void SkipToPercent(float pct)
    {
        var frame = VideoPlayer.frameCount * pct;
        VideoPlayer.frame = (long)frame;
    }
}
