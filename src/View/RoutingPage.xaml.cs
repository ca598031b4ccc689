using System.Windows;
using System.Windows.Controls;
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

        void ScrollMap(object sender, ScrollControllerEventArgs e)
        {
            MapScrollViewer.ScrollToHorizontalOffset(MapScrollViewer.HorizontalOffset + e.HorizontalChange);
            MapScrollViewer.ScrollToVerticalOffset(MapScrollViewer.VerticalOffset + e.VerticalChange);
        }
    }
}
