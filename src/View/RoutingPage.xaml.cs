using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MapRouter.Behaviours;

namespace MapRouter.View
{
    /// <summary>
    /// The routing page, shown for the RouterViewModel. While shown it scrolls its map as the view
    /// model asks (dragging the overview map).
    /// </summary>
    public partial class RoutingPage : UserControl
    {
        IScrollController _scrollController;
        double _dragStartHorizontalOffset;
        double _dragStartVerticalOffset;

        public RoutingPage()
        {
            InitializeComponent();
        }

        void PageLoaded(object sender, RoutedEventArgs e)
        {
            _scrollController = DataContext as IScrollController;
            if (_scrollController != null)
                _scrollController.ScrollController += ScrollMap;
        }

        void PageUnloaded(object sender, RoutedEventArgs e)
        {
            if (_scrollController != null)
                _scrollController.ScrollController -= ScrollMap;
        }

        void OverviewDragStarted(object sender, DragStartedEventArgs e)
        {
            _dragStartHorizontalOffset = MapScrollViewer.HorizontalOffset;
            _dragStartVerticalOffset = MapScrollViewer.VerticalOffset;
        }

        /// <summary>
        /// The overview's Thumb does not move, so the change is counted from where the map stood
        /// when the drag began.
        /// </summary>
        void ScrollMap(object sender, ScrollControllerEventArgs e)
        {
            MapScrollViewer.ScrollToHorizontalOffset(_dragStartHorizontalOffset + e.HorizontalChange);
            MapScrollViewer.ScrollToVerticalOffset(_dragStartVerticalOffset + e.VerticalChange);
        }
    }
}
