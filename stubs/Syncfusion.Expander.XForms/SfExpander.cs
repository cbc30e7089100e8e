// Stand-in for Syncfusion's SfExpander (Syncfusion.Expander.XForms): shows its Header above its Content, the
// content only while IsExpanded; a tap on the header toggles it, raising Expanding/Collapsing (cancellable)
// and then Expanded/Collapsed. Animation and sizing settings are only held.
using System;
using Xamarin.Forms;

namespace Syncfusion.XForms.Expander
{
    /// <summary>
    /// No expand or collapse icon is drawn, whatever HeaderIconPosition says, unlike the control,
    /// which shows an arrow icon in the header at that position.
    /// </summary>
    public class SfExpander : StackLayout
    {
        public static readonly BindableProperty HeaderProperty =
            BindableProperty.Create(nameof(Header), typeof(View), typeof(SfExpander), propertyChanged: (b, o, n) => ((SfExpander)b)._header.Content = (View)n);
        public static readonly BindableProperty ContentProperty =
            BindableProperty.Create(nameof(Content), typeof(View), typeof(SfExpander), propertyChanged: (b, o, n) => ((SfExpander)b)._content.Content = (View)n);
        public static readonly BindableProperty IsExpandedProperty =
            BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(SfExpander), false, BindingMode.TwoWay,
                propertyChanged: (b, o, n) => ((SfExpander)b)._content.IsVisible = (bool)n);
        public static readonly BindableProperty HeaderBackgroundColorProperty =
            BindableProperty.Create(nameof(HeaderBackgroundColor), typeof(Color), typeof(SfExpander), Color.Default,
                propertyChanged: (b, o, n) => ((SfExpander)b)._header.BackgroundColor = (Color)n);
        public static readonly BindableProperty HeaderIconPositionProperty =
            BindableProperty.Create(nameof(HeaderIconPosition), typeof(IconPosition), typeof(SfExpander), IconPosition.End);
        public static readonly BindableProperty DynamicSizeModeProperty =
            BindableProperty.Create(nameof(DynamicSizeMode), typeof(DynamicSizeMode), typeof(SfExpander), DynamicSizeMode.Content);
        public static readonly BindableProperty AnimationEasingProperty =
            BindableProperty.Create(nameof(AnimationEasing), typeof(AnimationEasing), typeof(SfExpander), AnimationEasing.Linear);

        private readonly ContentView _header = new ContentView();
        private readonly ContentView _content = new ContentView { IsVisible = false };

        public SfExpander()
        {
            Spacing = 0;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) => Toggle();
            _header.GestureRecognizers.Add(tap);
            Children.Add(_header);
            Children.Add(_content);
        }

        public event EventHandler<ExpandingAndCollapsingEventArgs> Expanding;
        public event EventHandler<ExpandingAndCollapsingEventArgs> Collapsing;
        public event EventHandler<ExpandedAndCollapsedEventArgs> Expanded;
        public event EventHandler<ExpandedAndCollapsedEventArgs> Collapsed;

        public View Header { get => (View)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }
        public Color HeaderBackgroundColor { get => (Color)GetValue(HeaderBackgroundColorProperty); set => SetValue(HeaderBackgroundColorProperty, value); }
        public IconPosition HeaderIconPosition { get => (IconPosition)GetValue(HeaderIconPositionProperty); set => SetValue(HeaderIconPositionProperty, value); }
        public DynamicSizeMode DynamicSizeMode { get => (DynamicSizeMode)GetValue(DynamicSizeModeProperty); set => SetValue(DynamicSizeModeProperty, value); }
        public AnimationEasing AnimationEasing { get => (AnimationEasing)GetValue(AnimationEasingProperty); set => SetValue(AnimationEasingProperty, value); }

        public void RaiseCollapsingEvent() => Collapsing?.Invoke(this, new ExpandingAndCollapsingEventArgs());

        private void Toggle()
        {
            var args = new ExpandingAndCollapsingEventArgs();
            (IsExpanded ? Collapsing : Expanding)?.Invoke(this, args);
            if (args.Cancel)
                return;
            IsExpanded = !IsExpanded;
            (IsExpanded ? Expanded : Collapsed)?.Invoke(this, new ExpandedAndCollapsedEventArgs());
        }
    }

    public enum IconPosition
    {
        Start,
        End,
        None
    }

    public enum DynamicSizeMode
    {
        None,
        Content,
        Header,
        Both
    }

    public enum AnimationEasing
    {
        Linear,
        SinIn,
        SinOut,
        SinInOut
    }

    public class ExpandingAndCollapsingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class ExpandedAndCollapsedEventArgs : EventArgs
    {
    }
}
