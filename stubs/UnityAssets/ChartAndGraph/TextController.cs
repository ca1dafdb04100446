// Stands in for Graph and Chart's TextController (the chart's label renderer).
namespace ChartAndGraph
{
    public class TextController
    {
        // Set to redraw the labels; the chart clears it on its next frame, once they are redrawn.
        public bool ShouldRerender;
    }
}
