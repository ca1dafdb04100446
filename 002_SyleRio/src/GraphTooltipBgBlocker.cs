/*
 * Routes chart point click, hover, unhover and pan events to a session tooltip. It ignores them
 * while any blocker object is active or during the first two seconds after Start. A hover starts a
 * coroutine that waits HoverDuration and opens the tooltip only if the mouse stayed within
 * HoverMousePositionThreshold; a newer hover restarts that coroutine. ShowTooltip records the
 * scroll position so that MousePan can close the tooltip once the graph scrolls past
 * ScrollThreshold. It also installs a close callback that reopens the tooltip for the last hovered
 * point, which PointUnhover clears.
 */
using ChartAndGraph;
using System.Collections;
using UnityEngine;

public class GraphTooltipBgBlocker : MonoBehaviour
{
    public float ScrollThreshold = 0.5f;
    public float HoverDuration = 0.1f;
    public float HoverMousePositionThreshold = 30;
    public GameObject[] _blockers;
    public SessionTooltip SessionTooltip;
    public GraphChart Graph;
    
    private GraphChartBase.GraphEventArgs _hoveredSession;
    private double _initialHorizontalScrolling;
    private WaitForSeconds _hoverDurationWait;
    private Coroutine _hoverEventCoroutine;
    /// <summary>
    /// Holds Time.time as taken in Start; the click and hover handlers ignore events until two
    /// seconds after it.
    /// </summary>
    private float _timeSinceStart;

    private void Start()
    {
        // Cached once and reused by every hover coroutine, so changing HoverDuration after Start
        // has no effect.
        _hoverDurationWait = new WaitForSeconds(HoverDuration);
        _timeSinceStart = Time.time;
    }

    public void PointClicked(GraphChartBase.GraphEventArgs e)
    {
        // Prevent Session Tooltip from popping up when something went wrong during the parsing of the data.
        if (HasBlockers() || Time.time - _timeSinceStart < 2f)
        {
            return;
        }

        ShowTooltip(e);
    }
    
    public void PointHover(GraphChartBase.GraphEventArgs e)
    {
        // Prevent Session Tooltip from popping up when something went wrong during the parsing of the data.
        if (HasBlockers() || Time.time - _timeSinceStart < 2f)
        {
            return;
        }

        if (_hoverEventCoroutine != null)
        {
            StopCoroutine(_hoverEventCoroutine);
        }

        _hoverEventCoroutine = StartCoroutine(HoverEvent(e));
    }

    public void PointUnhover()
    {
        _hoveredSession = null;
        SessionTooltip.StartOnClose();
        Singleton<PointerCursor>.Instance.SetCursor(PointerCursor.Type.Default);
    }

    public void MousePan()
    {
        // Example: if the scroll was 10 when the tooltip opened and the threshold is 0.5, panning
        // to 10.6 or 9.4 closes the tooltip, while 10.3 does not.
        if (Graph.HorizontalScrolling < _initialHorizontalScrolling - ScrollThreshold || Graph.HorizontalScrolling > _initialHorizontalScrolling + ScrollThreshold)
        {
            SessionTooltip.CloseTooltip(false);
        }
    }
    
    private void ShowTooltip(GraphChartBase.GraphEventArgs e)
    {
        if (_hoverEventCoroutine != null)
        {
            StopCoroutine(_hoverEventCoroutine);
        }
        
        SessionTooltip.OnTooltipClose = () =>
        {
            // Display tooltip for other session only if we hovered a new point
            if (_hoveredSession != null)
            {
                SessionTooltip.OpenTooltip(_hoveredSession);
            }
        };

        SessionTooltip.OpenTooltip(e);
        _initialHorizontalScrolling = Graph.HorizontalScrolling;
    }
    
    // Prevent the tooltip from showing up while scrolling
    // https://forum.unity.com/threads/charts-and-graphs-eventhandler-for-mousehover.717964/#post-4791349
    private IEnumerator HoverEvent(GraphChartBase.GraphEventArgs e)
    {
        if (SessionTooltip.IsHoveringTooltip)
        {
            yield break;
        }

        Vector2 initialMousePos = Input.mousePosition;
        yield return _hoverDurationWait;
        Vector2 newMousePos = Input.mousePosition;

        // Example: with a threshold of 30 and a start at (100,100), ending at (125,131) cancels
        // because y moved by 31, while ending at (129,70) still opens the tooltip.
        if (newMousePos.x > initialMousePos.x + HoverMousePositionThreshold || newMousePos.x < initialMousePos.x - HoverMousePositionThreshold || newMousePos.y > initialMousePos.y + HoverMousePositionThreshold || newMousePos.y < initialMousePos.y - HoverMousePositionThreshold)
        {
            yield break;
        }

        _hoveredSession = e;
        SessionTooltip.CancelOnClose();
        
        // When the new point's X, truncated to an int, differs from the X of the open tooltip, the
        // old tooltip is closed before the new one is shown.
        if (SessionTooltip.CurrentTooltipX != (int) e.Value.x)
        {
            SessionTooltip.CloseTooltip(false);
        }
        
        ShowTooltip(e);
        Singleton<PointerCursor>.Instance.SetCursor(PointerCursor.Type.Hand);
    }
    
    private bool HasBlockers()
    {
        foreach (var blocker in _blockers)
        {
            if (blocker.activeInHierarchy)
            {
                return true;
            }
        }

        return false;
    }
}
