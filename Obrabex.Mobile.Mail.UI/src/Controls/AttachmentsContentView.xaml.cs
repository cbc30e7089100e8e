/*
 * Shows a collapsible list of mail attachments with a summary label giving their count and total
 * size, optionally against a message size limit. Setting Attachments, changing it in place when it
 * raises collection-change notifications, and changing MessageLimitSize all lead to
 * UpdateAttachmentInfo, which rebuilds the label and the list source and resizes the scroll area.
 * The scroll height comes from the screen height and orientation, and OnSizeAllocated recomputes
 * it when the orientation changes. Taps and delete requests arrive through two commands and leave
 * as the AttachmentClicked and DeleteAttachment events.
 */
using Obrabex.Mobile.Common.Contracts;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Obrabex.Mobile.Common;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.XForms.Expander;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AttachmentsContentView : SfExpander
    {
        /// <summary>
        /// The callback passes both the old and new values so that OnAttachmentsChanged can move
        /// the collection-change subscription from one source to the other.
        /// </summary>
        public static readonly BindableProperty AttachmentsProperty = BindableProperty.Create(nameof(Attachments), typeof(IEnumerable<IMailAttachment>), typeof(AttachmentsContentView), defaultBindingMode: BindingMode.OneWay, propertyChanged: (b, o, n) => {
            (b as AttachmentsContentView)?.OnAttachmentsChanged(b, o, n);
        });
        /// <summary>
        /// A new limit only changes the summary label text, so it reruns UpdateAttachmentInfo.
        /// </summary>
        public static readonly BindableProperty MessageLimitSizeProperty = BindableProperty.Create(nameof(MessageLimitSize), typeof(long?), typeof(AttachmentsContentView), defaultBindingMode: BindingMode.OneWay, propertyChanged: (b, o, n) => {
            (b as AttachmentsContentView)?.UpdateAttachmentInfo();
        });
        public static readonly BindableProperty SupportDeleteProperty = BindableProperty.Create(nameof(SupportDelete), typeof(bool), typeof(AttachmentsContentView), false, defaultBindingMode: BindingMode.OneWay);

        private readonly DelegateCommand<IMailAttachment> _deleteAttachmentCommand;

        /// <summary>
        /// The last orientation seen. OnSizeAllocated compares against it so the collapse and
        /// resize run only when the orientation actually changes, not on every layout pass.
        /// </summary>
        private DisplayOrientation _displayOrientation;

        private readonly DelegateCommand<IMailAttachment> _tapAttachmentCommand;

        /// <summary>
        /// Both events are raised only through the tap and delete commands, and each carries the
        /// attachment passed as the command parameter.
        /// </summary>
        public event EventHandler<AttachmentClickedEventArgs> AttachmentClicked;
        public event EventHandler<AttachmentClickedEventArgs> DeleteAttachment;

        public AttachmentsContentView()
        {
            InitializeComponent();

            // In the designer the list is filled with 16 identical sample entries so the layout
            // can be previewed. At run time Attachments is set only by binding or by a caller.
            if (DesignMode.IsDesignModeEnabled)
                Attachments = new DesignerAttachment[]
                {
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152),
                    new DesignerAttachment("1", "Test File.txt", 2097152)
                };

            _deleteAttachmentCommand = new DelegateCommand<IMailAttachment>(OnDeleteAttachment);
            _tapAttachmentCommand = new DelegateCommand<IMailAttachment>(OnAttachmentTapped);

            _displayOrientation = DeviceDisplay.MainDisplayInfo.Orientation;

            // The toggle button glyph is swapped on each expand and collapse. UpdateAttachmentInfo
            // also resets it to the collapsed glyph whenever the view is not expanded.
            Expanding += (sender, args) =>
            {
                BtnToggleContent.Text = "\uF077";
            };

            Collapsing += (sender, args) =>
            {
                BtnToggleContent.Text = "\uF078";
            };
        }

        public ICommand DeleteAttachmentCommand => _deleteAttachmentCommand;

        public IEnumerable<IMailAttachment> Attachments
        {
            get => (IEnumerable<IMailAttachment>)GetValue(AttachmentsProperty);
            set => SetValue(AttachmentsProperty, value);
        }

        public long? MessageLimitSize
        {
            get => (long?)GetValue(MessageLimitSizeProperty);
            set => SetValue(MessageLimitSizeProperty, value);
        }

        public bool SupportDelete
        {
            get => (bool)GetValue(SupportDeleteProperty);
            set => SetValue(SupportDeleteProperty, value);
        }

        public ICommand TapAttachmentCommand => _tapAttachmentCommand;

        public void OnAttachmentsChanged(BindableObject obj, object oldValue, object newValue)
        {
            // Unhooking the old source stops a replaced collection from still triggering refreshes
            // of this view. A source that raises no change notifications is shown only as it was
            // when assigned.
            if (oldValue is INotifyCollectionChanged oldAttachment)
                oldAttachment.CollectionChanged -= AttachmentSourceChanged;

            if (newValue is INotifyCollectionChanged newAttachment)
                newAttachment.CollectionChanged += AttachmentSourceChanged;

            // Now update the displayed table
            UpdateAttachmentInfo();
        }

        private void SetScrollViewerHeight()
        {
            // An empty list returns early and leaves HeightRequest unchanged.
            int totalCollection = AttachmentListView.ItemsSource.Count();

            if (totalCollection == 0)
                return;

            // This is the height in device-independent units. For example, a 2400 px screen at
            // density 3 gives 800.
            double deviceHeight = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density;
            double currentHeight;

            // The cap is a fraction of that height: a fifth in portrait, a seventh in landscape on
            // Android phones, and a sixth in landscape elsewhere. A height of 800 therefore gives
            // a cap of 160 in portrait.
            switch (DeviceDisplay.MainDisplayInfo.Orientation)
            {
                case DisplayOrientation.Landscape:
                    //Calculate View
                    currentHeight = deviceHeight / (DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Idiom == DeviceIdiom.Phone ? 7 : 6);
                    break;
                default:
                    currentHeight = deviceHeight / 5;
                    break;
            }
            // Each item is budgeted 45 units. Below the cap the area fits the items exactly;
            // otherwise it is clamped to the cap. With a cap of 160, 3 items give 135, and 4 items
            // (180) are clamped to 160.
            if (totalCollection * 45 < currentHeight)
            {
                AttachmentScrollView.HeightRequest = 45 * totalCollection;
                return;
            }

            AttachmentScrollView.HeightRequest = currentHeight;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            var newDisplay = DeviceDisplay.MainDisplayInfo.Orientation;

            if (_displayOrientation != newDisplay)
            {
                // Turning to landscape collapses an expanded view. RaiseCollapsingEvent is called
                // alongside the direct change to IsExpanded.
                if (newDisplay == DisplayOrientation.Landscape && IsExpanded)
                {
                    IsExpanded = false;
                    RaiseCollapsingEvent();
                }
                _displayOrientation = newDisplay;

                // The list source may not be set yet during early layout passes, so the resize
                // waits until UpdateAttachmentInfo has assigned it.
                if (AttachmentListView?.ItemsSource != null)
                    SetScrollViewerHeight();
            }
        }

        private void AttachmentSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Now update the displayed table
            UpdateAttachmentInfo();
        }

        private void OnDeleteAttachment(IMailAttachment attachment)
        {
            DeleteAttachment?.Invoke(this, new AttachmentClickedEventArgs(attachment));
        }

        private void OnAttachmentTapped(IMailAttachment attachment)
        {
            var eventArgs = new AttachmentClickedEventArgs(attachment);
            AttachmentClicked?.Invoke(this, eventArgs);
        }

        private void UpdateAttachmentInfo()
        {
            // The source is copied into an array, with null treated as empty, so the count, the
            // sum and the list all see the same items.
            var attachments = Attachments?.ToArray() ?? new IMailAttachment[0];
            var totalSize = attachments.Sum(x => x.Size);

            if (totalSize != null)
            {
                // The singular form is used only for exactly one item; zero and two or more use
                // the plural. With a limit set, the label reads like "3 Attachments
                // (total/limit)", and only the total is formatted with the argument 2.
                string attachmentText = attachments.Length > 1 ? "Attachments" : "Attachment";
                LblAttachmentTotal.IsVisible = true;
                LblAttachmentTotal.Text = MessageLimitSize != null ?
                        $"{attachments.Length} {attachmentText} ({((long)totalSize).ToFileSize(2)}/{MessageLimitSize.Value.ToFileSize()})" :
                        $"{attachments.Length} {attachmentText} ({((long)totalSize).ToFileSize(2)})";
            }
            else
            {
                LblAttachmentTotal.IsVisible = false;
            }

            if (!IsExpanded)
                BtnToggleContent.Text = "\uF078";

            // The list gets the array copy, not the live source, so collection changes appear only
            // after they come back through this method.
            AttachmentListView.ItemsSource = attachments;

            // The height is recomputed only for a non-empty list. An empty list instead hides the
            // whole info area below.
            if (attachments.Length != 0)
                SetScrollViewerHeight();

            AttachmentInfo.IsVisible = attachments.Length != 0;
        }
    }
}
