/*
 * Lets XAML bind to an element's actual size through attached properties. Setting Observe to true
 * subscribes to SizeChanged and copies ActualWidth and ActualHeight into ObservedWidth and
 * ObservedHeight. The width and height bind two-way by default, so a bound view model receives
 * each new size. Setting Observe to false unsubscribes.
 */
namespace MelteLor
{
    public static class SizeObserver
    {
        public static readonly System.Windows.DependencyProperty ObserveProperty =
            System.Windows.DependencyProperty.RegisterAttached("Observe", typeof(bool), typeof(SizeObserver), new System.Windows.FrameworkPropertyMetadata(false, OnObserveChanged));
        public static readonly System.Windows.DependencyProperty ObservedWidthProperty =
            System.Windows.DependencyProperty.RegisterAttached("ObservedWidth", typeof(double), typeof(SizeObserver), new System.Windows.FrameworkPropertyMetadata(0.0, System.Windows.FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly System.Windows.DependencyProperty ObservedHeightProperty =
            System.Windows.DependencyProperty.RegisterAttached("ObservedHeight", typeof(double), typeof(SizeObserver), new System.Windows.FrameworkPropertyMetadata(0.0, System.Windows.FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static bool GetObserve(System.Windows.DependencyObject o) => (bool)o.GetValue(ObserveProperty);
        public static void SetObserve(System.Windows.DependencyObject o, bool v) => o.SetValue(ObserveProperty, v);
        public static double GetObservedWidth(System.Windows.DependencyObject o) => (double)o.GetValue(ObservedWidthProperty);
        public static void SetObservedWidth(System.Windows.DependencyObject o, double v) => o.SetValue(ObservedWidthProperty, v);
        public static double GetObservedHeight(System.Windows.DependencyObject o) => (double)o.GetValue(ObservedHeightProperty);
        public static void SetObservedHeight(System.Windows.DependencyObject o, double v) => o.SetValue(ObservedHeightProperty, v);
        /// <summary>
        /// Elements that are not FrameworkElement are ignored. The callback runs only when the
        /// value actually changes, so the handler is never attached twice.
        /// </summary>
        private static void OnObserveChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (d is not System.Windows.FrameworkElement fe) return;
            // The immediate call publishes the current size without waiting for the next resize.
            if ((bool)e.NewValue) { fe.SizeChanged += OnSize; OnSize(fe, null); }
            else fe.SizeChanged -= OnSize;
        }
        /// <summary>
        /// The event arguments are not used, because the size is always read from ActualWidth and
        /// ActualHeight.
        /// </summary>
        private static void OnSize(object sender, System.Windows.SizeChangedEventArgs _) => OnSize((System.Windows.FrameworkElement)sender);
        private static void OnSize(System.Windows.FrameworkElement fe) { SetObservedWidth(fe, fe.ActualWidth); SetObservedHeight(fe, fe.ActualHeight); }
    }

}
