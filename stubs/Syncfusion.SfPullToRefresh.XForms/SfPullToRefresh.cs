// Stand-in for Syncfusion's SfPullToRefresh (Syncfusion.SfPullToRefresh.XForms): shows its PullableContent and,
// when the user pulls (StartRefreshing), raises Pulling (which a handler may cancel), sets IsRefreshing and runs
// RefreshCommand; the progress look (sizes, colours, transition) is only held.
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace Syncfusion.SfPullToRefresh.XForms
{
    /// <summary>
    /// No pull gesture is handled in this stub, so a refresh starts only when StartRefreshing is
    /// called; Syncfusion's control starts one when the user drags the content down far enough.
    /// </summary>
    public class SfPullToRefresh : ContentView
    {
        public static readonly BindableProperty PullableContentProperty =
            BindableProperty.Create(nameof(PullableContent), typeof(View), typeof(SfPullToRefresh),
                propertyChanged: (b, o, n) => ((SfPullToRefresh)b).Content = (View)n);
        public static readonly BindableProperty IsRefreshingProperty =
            BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(SfPullToRefresh), false, BindingMode.TwoWay);
        public static readonly BindableProperty RefreshCommandProperty =
            BindableProperty.Create(nameof(RefreshCommand), typeof(ICommand), typeof(SfPullToRefresh));
        public static readonly BindableProperty RefreshContentHeightProperty =
            BindableProperty.Create(nameof(RefreshContentHeight), typeof(double), typeof(SfPullToRefresh), 48d);
        public static readonly BindableProperty RefreshContentWidthProperty =
            BindableProperty.Create(nameof(RefreshContentWidth), typeof(double), typeof(SfPullToRefresh), 48d);
        public static readonly BindableProperty ProgressBackgroundColorProperty =
            BindableProperty.Create(nameof(ProgressBackgroundColor), typeof(Color), typeof(SfPullToRefresh), Color.Default);
        public static readonly BindableProperty ProgressStrokeColorProperty =
            BindableProperty.Create(nameof(ProgressStrokeColor), typeof(Color), typeof(SfPullToRefresh), Color.Default);
        public static readonly BindableProperty TransitionModeProperty =
            BindableProperty.Create(nameof(TransitionMode), typeof(TransitionType), typeof(SfPullToRefresh), TransitionType.SlideOnTop);

        public event EventHandler<PullingEventArgs> Pulling;
        public event EventHandler<RefreshingEventArgs> Refreshing;

        public View PullableContent { get => (View)GetValue(PullableContentProperty); set => SetValue(PullableContentProperty, value); }
        public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
        public ICommand RefreshCommand { get => (ICommand)GetValue(RefreshCommandProperty); set => SetValue(RefreshCommandProperty, value); }
        public double RefreshContentHeight { get => (double)GetValue(RefreshContentHeightProperty); set => SetValue(RefreshContentHeightProperty, value); }
        public double RefreshContentWidth { get => (double)GetValue(RefreshContentWidthProperty); set => SetValue(RefreshContentWidthProperty, value); }
        public Color ProgressBackgroundColor { get => (Color)GetValue(ProgressBackgroundColorProperty); set => SetValue(ProgressBackgroundColorProperty, value); }
        public Color ProgressStrokeColor { get => (Color)GetValue(ProgressStrokeColorProperty); set => SetValue(ProgressStrokeColorProperty, value); }
        public TransitionType TransitionMode { get => (TransitionType)GetValue(TransitionModeProperty); set => SetValue(TransitionModeProperty, value); }

        // A full pull: Pulling may cancel it; else the refresh starts and RefreshCommand runs.
        public void StartRefreshing()
        {
            // Pulling fires once, with Progress fixed at 100; Syncfusion's control raises it
            // repeatedly while the drag moves, reporting how far it has got.
            var pulling = new PullingEventArgs { Progress = 100 };
            Pulling?.Invoke(this, pulling);
            if (pulling.Cancel)
                return;
            IsRefreshing = true;
            Refreshing?.Invoke(this, new RefreshingEventArgs());
            if (RefreshCommand?.CanExecute(null) == true)
                RefreshCommand.Execute(null);
        }

        public void EndRefreshing() => IsRefreshing = false;
    }

    public enum TransitionType
    {
        SlideOnTop,
        Push
    }

    public class PullingEventArgs : EventArgs
    {
        public double Progress { get; set; }
        public bool Cancel { get; set; }
    }

    public class RefreshingEventArgs : EventArgs
    {
        public bool Refreshed { get; set; } = true;
    }
}
