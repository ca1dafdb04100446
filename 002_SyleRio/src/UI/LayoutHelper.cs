using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rebuilds the layout of this object and everything under it, innermost first, so nested layout
/// groups take their children's new sizes at once.
/// </summary>
public class LayoutHelper : MonoBehaviour
{
    public void RefreshLayout()
    {
        RectTransform[] rectTransforms = GetComponentsInChildren<RectTransform>();
        for (int i = rectTransforms.Length - 1; i >= 0; i--)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransforms[i]);
        }
    }

    /// <summary>
    /// For objects activated this frame, whose sizes are known only next frame. An inactive helper
    /// cannot wait, so it refreshes at once.
    /// </summary>
    public void RefreshLayoutNextFrame()
    {
        if (!gameObject.activeInHierarchy)
        {
            RefreshLayout();
            return;
        }

        StartCoroutine(RefreshLayoutAfterFrame());
    }

    private IEnumerator RefreshLayoutAfterFrame()
    {
        yield return null;
        RefreshLayout();
    }
}
