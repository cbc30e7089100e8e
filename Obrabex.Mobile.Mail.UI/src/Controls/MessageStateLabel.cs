/*
 * Label that colours its text by a message's state: error, unread, draft without recipients, or
 * read. All five bindable properties share one change callback, so setting the view model, IsRead
 * or any colour recomputes TextColor from the current values.
 */
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.ViewModels;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class MessageStateLabel : Label
    {
	    /// <summary>
	    /// Every change recomputes the colour from all current values, so the order in which
	    /// bindings assign these properties doesn't change the final colour.
	    /// </summary>
	    public static readonly BindableProperty MessageListItemViewModelProperty = BindableProperty.Create(nameof(MessageListItemViewModelProperty), typeof(MessageListItemViewModel), typeof(MessageStateLabel), propertyChanged: OnPropertyChanged);
		public static readonly BindableProperty ReadColorProperty = BindableProperty.Create(nameof(ReadColorProperty), typeof(Color), typeof(MessageStateLabel), propertyChanged: OnPropertyChanged);
		public static readonly BindableProperty UnreadColorProperty = BindableProperty.Create(nameof(UnreadColorProperty), typeof(Color), typeof(MessageStateLabel), propertyChanged: OnPropertyChanged);
		public static readonly BindableProperty ErrorColorProperty = BindableProperty.Create(nameof(ErrorColorProperty), typeof(Color), typeof(MessageStateLabel), propertyChanged: OnPropertyChanged);
		/// <summary>
		/// IsRead is kept apart from the view model, so the read state comes only from this
		/// binding.
		/// </summary>
		public static readonly BindableProperty IsReadProperty = BindableProperty.Create(nameof(IsReadProperty), typeof(bool), typeof(MessageStateLabel), propertyChanged: OnPropertyChanged);


	    public Color UnreadColor
	    {
		    get => (Color) GetValue(UnreadColorProperty);
		    set => SetValue(UnreadColorProperty, value);
	    }
	    public Color ReadColor
	    {
		    get => (Color) GetValue(ReadColorProperty);
		    set => SetValue(ReadColorProperty, value);
	    }
	    public Color ErrorColor
	    {
		    get => (Color) GetValue(ErrorColorProperty);
		    set => SetValue(ErrorColorProperty, value);
	    }
	    public bool IsRead
	    {
		    get => (bool) GetValue(IsReadProperty);
		    set => SetValue(IsReadProperty, value);
	    }
	    public MessageListItemViewModel MessageListItemViewModel
	    {
		    get => (MessageListItemViewModel) GetValue(MessageListItemViewModelProperty);
		    set => SetValue(MessageListItemViewModelProperty, value);
	    }


	    /// <summary>
	    /// Checks run in priority order: an error beats unread, and unread beats draft styling. For
	    /// example, an unread draft with no recipients gets UnreadColor, not gray.
	    /// </summary>
	    private static void OnPropertyChanged(BindableObject obj, object oldValue, object newValue)
	    {
		    if (obj is MessageStateLabel control)
		    {
			    if (control.MessageListItemViewModel != null)
			    {
				    if (control.MessageListItemViewModel.HasError)
				    {
					    control.TextColor = control.ErrorColor;
				    }
				    else if (!control.IsRead)
				    {
					    control.TextColor = control.UnreadColor;
				    }
				    else if (control.MessageListItemViewModel.MessageType == MessageType.Draft)
				    {
					    // A null To list counts as empty, so a read draft with To null or zero
					    // recipients is shown gray.
					    if ((control.MessageListItemViewModel.To ?? new MailRecipient[]{}).Length == 0)
						    control.TextColor = Color.Gray;
					    else
						    control.TextColor = control.ReadColor;
				    }
				    else
				    {
					    control.TextColor = control.ReadColor;
				    }
			    }
			    else
			    {
				    // With no view model bound, the text is black whatever the colour properties
				    // hold.
				    control.TextColor = Color.Black;
			    }
		    }
	    }
    }
}
