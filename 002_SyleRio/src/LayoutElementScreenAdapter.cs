/*
 * Sets a LayoutElement's minimum height to MaxSize, shrunk to fit the canvas height minus the top
 * and bottom margins. The canvas size is stored in Start and polled every frame. On change the
 * height is recomputed and the listed layout helpers are refreshed.
 */
using UnityEngine;
using UnityEngine.UI;

public class LayoutElementScreenAdapter : MonoBehaviour
{
    public int TopMargin, BottomMargin, MinSize, MaxSize;
    private LayoutElement layoutElement;
    public LayoutHelper[] layoutHelper;
    public RectTransform canvas;
    private Vector2 res;

    void Start()
    {
        layoutElement = GetComponent<LayoutElement>();
        res = new Vector2(canvas.rect.width, canvas.rect.height);
        UpdateLayoutElementSize();
    }

    private void UpdateLayoutElementSize()
    {
        int elementSize = MaxSize;
        // Canvas height 900 with margins of 100 and 100 and MaxSize 800 gives 1000 > 900, so the
        // height becomes 700.
        if (TopMargin + MaxSize + BottomMargin > res.y)
        {
            elementSize = (int)res.y - BottomMargin - TopMargin;
        }

        layoutElement.minHeight = elementSize;

        foreach (LayoutHelper helper in layoutHelper)
        {
            helper.RefreshLayout();
            // Helpers are refreshed both immediately and on the next frame.
            helper.RefreshLayoutNextFrame();
        }
    }

    void Update()
    {
        // A resize is detected only by comparing against the last stored size.
        if (canvas.rect.width != res.x || canvas.rect.height != res.y)
        {
            res.x = canvas.rect.width;
            res.y = canvas.rect.height;
            UpdateLayoutElementSize();
        }
    }
}
