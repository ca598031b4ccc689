using System;

namespace MapRouter.Behaviours
{
    public delegate void OverviewMapDragHandler(object sender, ScrollControllerEventArgs e);

    /// <summary>
    /// How far the view should scroll its map since the drag began, in the map's pixels.
    /// </summary>
    public class ScrollControllerEventArgs : EventArgs
    {
        public double HorizontalChange { get; private set; }
        public double VerticalChange { get; private set; }

        public ScrollControllerEventArgs(double horizontalChange, double verticalChange)
        {
            HorizontalChange = horizontalChange;
            VerticalChange = verticalChange;
        }
    }

    /// <summary>
    /// A view model that asks its view to scroll.
    /// </summary>
    public interface IScrollController
    {
        event OverviewMapDragHandler ScrollController;
    }
}
