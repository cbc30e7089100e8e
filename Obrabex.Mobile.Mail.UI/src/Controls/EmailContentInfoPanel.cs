/*
 * Fills an expandable mail header from five bindable properties, and each property's change
 * callback writes straight into the named header and content views. To and Cc both go through
 * UpdateRecipients. It keeps one list tagged by kind, replaces only the kind that changed, then
 * rebuilds the summary text and both expanded lists from scratch. Sender sets the badge colour,
 * initials, name and address. Date sets a relative summary and a full local date. Image replaces
 * the badge picture only when it is non-empty.
 */
using System;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.UI.Converters;
using Obrabex.Mobile.Mail.UI.Extensions;
using System.Linq;
using System.Collections.Generic;
using Syncfusion.XForms.Expander;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EmailContentInfoPanel : SfExpander
    {
        /// <summary>
        /// Non-recipient values, including null, are ignored by the callback, so clearing Sender
        /// leaves the previous sender on screen.
        /// </summary>
        public static BindableProperty SenderProperty = BindableProperty.Create(
           nameof(Sender),
           typeof(MailRecipient),
           typeof(EmailContentInfoPanel),
           null,
           BindingMode.OneWay,
           null,
           new BindableProperty.BindingPropertyChangedDelegate(OnSenderChanged),
           null);
        /// <summary>
        /// To and Cc default to null; each callback passes null for the other kind, so
        /// UpdateRecipients replaces only the kind that changed.
        /// </summary>
        public static BindableProperty ToProperty = BindableProperty.Create(
           nameof(To),
           typeof(IEnumerable<MailRecipient>),
           typeof(EmailContentInfoPanel),
           null,
           BindingMode.OneWay,
           null,
           new BindableProperty.BindingPropertyChangedDelegate(OnToChanged),
           null);
        public static BindableProperty CcProperty = BindableProperty.Create(
           nameof(Cc),
           typeof(IEnumerable<MailRecipient>),
           typeof(EmailContentInfoPanel),
           null,
           BindingMode.OneWay,
           null,
           new BindableProperty.BindingPropertyChangedDelegate(OnCcChanged),
           null);

        /// <summary>
        /// The callback runs only when the value changes, so the MinValue default never reaches the
        /// labels and DateSummary keeps its markup text until another date is set.
        /// </summary>
        public static BindableProperty DateProperty = BindableProperty.Create(
           nameof(Date),
           typeof(DateTime),
           typeof(EmailContentInfoPanel),
           DateTime.MinValue,
           BindingMode.OneWay,
           null,
           new BindableProperty.BindingPropertyChangedDelegate(OnDateChanged),
           null);

        public static BindableProperty ImageProperty = BindableProperty.Create(
            nameof(Image),
            typeof(string),
            typeof(EmailContentInfoPanel),
            string.Empty,
            BindingMode.OneWay,
            null,
            new BindableProperty.BindingPropertyChangedDelegate(ImageUpdated),
            null);

        private static void ImageUpdated(BindableObject bindable, Object oldValue, Object newValue)
        {
            if (bindable is EmailContentInfoPanel panel)
            {
                // Null or empty images are skipped, so clearing Image leaves the previous picture
                // on the badge.
                if (newValue is string text && !string.IsNullOrEmpty(text))
                {
                    panel.HeaderEmailBadge.Image = text;
                }
            }
        }

        public static void OnSenderChanged(BindableObject bindable, Object oldValue, Object newValue)
        {
            if (newValue is MailRecipient recipient)
            {
                EmailContentInfoPanel panel = (EmailContentInfoPanel)bindable;
                // The fill colour is chosen from the display name rather than the address.
                panel.HeaderEmailBadge.FillColor = ColorChooser.GetColor(recipient.ToDisplayName());
                panel.HeaderEmailBadge.Text = recipient.ToInitials();
                panel.SenderName.Text = recipient.ToDisplayName();
                panel.SenderInfo.Text = recipient.Address;
            }
        }

        public static void OnToChanged(BindableObject bindable, Object oldValue, Object newValue)
        {
            (bindable as EmailContentInfoPanel).UpdateRecipients(newValue as IEnumerable<MailRecipient>, null);
        }

        public static void OnCcChanged(BindableObject bindable, Object oldValue, Object newValue)
        {
            (bindable as EmailContentInfoPanel).UpdateRecipients(null, newValue as IEnumerable<MailRecipient>);
        }

        public static void OnDateChanged(BindableObject bindable, Object oldValue, Object newValue)
        {
            if (bindable is EmailContentInfoPanel panel)
            {
                if (newValue != null)
                {
                    DateTime date = (DateTime)newValue;
                    panel.DateSummary.Text = TimeToDisplayTime.Convert(date);
                    // ToLocalTime shifts a UTC value to the device's zone and treats an
                    // Unspecified kind as UTC; "f" gives the culture's long date with short time.
                    panel.FullDate.Text = date.ToLocalTime().ToString("f");
                }
            }
        }

        /// <summary>
        /// Holds To entries (IsPrimary true) and Cc entries together; within each kind, the order
        /// given by the caller is kept.
        /// </summary>
        private readonly List<RecipientInfo> _recipients = new List<RecipientInfo>();

        public EmailContentInfoPanel()
        {
            InitializeComponent();
            // Sample data for the designer; IsExpanded is set so that the expanded lists are
            // visible there.
            if (DesignMode.IsDesignModeEnabled)
            {
                To = new[] { new MailRecipient("test@domain.example", "Apu N Nashaptennamatpreeddf"),
                        new MailRecipient("test@domain.example", "Apu N Nashaptennamatpreeddf") };
                IsExpanded = true;
                Sender = new MailRecipient("sender@domain.example", "Test Sender");
                Date = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// A null argument leaves that kind untouched, while an empty sequence clears it; passing
        /// (null, null) only rebuilds the views.
        /// </summary>
        public void UpdateRecipients(IEnumerable<MailRecipient> to, IEnumerable<MailRecipient> cc)
        {
            if (to != null)
            {
                // Removing that kind before appending stops repeated sets from piling up entries;
                // duplicates within one sequence are kept as given.
                _recipients.RemoveAll(x => x.IsPrimary);
                _recipients.AddRange(to.Select(x => new RecipientInfo(x, true)));
            }
            if (cc != null)
            {
                _recipients.RemoveAll(x => !x.IsPrimary);
                _recipients.AddRange(cc.Select(x => new RecipientInfo(x, false)));
            }
            // Runs after both kinds are merged, so the count covers To and Cc together.
            setSummary();

            // Both lists are rebuilt from the whole merged list, because a change to either kind
            // can reorder what each list shows.
            RecipientToList.Children.Clear();
            RecipientCcList.Children.Clear();

            foreach (var recipient in _recipients)
            {
                if (recipient.IsPrimary)
                    RecipientToList.Children.Add(createRecipientView(recipient.Details));
                else
                    RecipientCcList.Children.Add(createRecipientView(recipient.Details));
            }

            // Only the Cc label is hidden when empty; the To label always shows.
            ExpandedCcLabel.IsVisible = RecipientCcList.Children.Count > 0;
        }

        /// <summary>
        /// Example: To = [A, B] and Cc = [C] give "A, + 2 more"; a single recipient gives only that
        /// name; no recipients give an empty string.
        /// </summary>
        void setSummary()
        {
            if ((_recipients?.Count ?? 0) > 1)
            {
                // OrderByDescending is stable, so the first To recipient in the caller's order
                // wins, and the first Cc recipient is used only when there are no To entries.
                RecipientSummary.Text = $"{_recipients.OrderByDescending(x => x.IsPrimary).First().Details.ToDisplayName()}, + {_recipients.Count - 1} more";
            }
            else if ((_recipients?.Count ?? 0) == 1)
            {
                RecipientSummary.Text = _recipients.First().Details.ToDisplayName();
            }
            else
            {
                RecipientSummary.Text = "";
            }
        }
        /// <summary>
        /// Builds one row per recipient: a bold, single-line, tail-truncated name label, plus the
        /// address only when DisplayName is non-empty.
        /// </summary>
        static View createRecipientView(MailRecipient recipient)
        {
            var stack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0),
                Children =
                 {
                    new Label()
                    {
                        Text = recipient.ToDisplayName(),
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Color.SteelBlue,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                        MaxLines = 1,
                        LineBreakMode = LineBreakMode.TailTruncation
                    },
                }
            };
            if (!string.IsNullOrEmpty(recipient.DisplayName))
                stack.Children.Add(
                new Label()
                {
                    Text = recipient.Address,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1
                });

            return stack;
        }

        public MailRecipient Sender
        {
            get { return (MailRecipient)GetValue(SenderProperty); }
            set { SetValue(SenderProperty, value); }
        }
        /// <summary>
        /// SetValue fires the callback only for a different value, so changing a collection in
        /// place and reassigning the same instance won't rebuild the lists; call UpdateRecipients
        /// directly in that case.
        /// </summary>
        public IEnumerable<MailRecipient> To
        {
            get { return (IEnumerable<MailRecipient>)GetValue(ToProperty); }
            set { SetValue(ToProperty, value); }
        }
        public IEnumerable<MailRecipient> Cc
        {
            get { return (IEnumerable<MailRecipient>)GetValue(CcProperty); }
            set { SetValue(CcProperty, value); }
        }
        public DateTime Date
        {
            get { return (DateTime)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }
        public string Image
        {
            get { return (string)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        /// <summary>
        /// Only ever sets IsExpanded to false; it never expands the panel.
        /// </summary>
        private void ToggleHeaderVisibility(object sender, System.EventArgs e)
        {
            IsExpanded = false;
        }
    }
}
