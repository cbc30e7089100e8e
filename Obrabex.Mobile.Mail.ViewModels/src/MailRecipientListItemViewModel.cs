/*
 * Wraps one recipient shown in the mail composer's recipient lists. It holds an address and
 * display name, and has a remove command that hands the item back to its owning handler.
 * ToCoreModel turns the item back into a MailRecipient.
 */
namespace Obrabex.Mobile.Mail.ViewModels
{
    using Obrabex.Mobile.Common.Models;
    using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
    using Obrabex.Mobile.Mail.ViewModels.Contracts;
    using Prism.Commands;
    using System.Windows.Input;

    /// <summary>
    /// Isolated ViewModel for use when listing recipients (i.e to, from, draft) on the MailPage
    /// </summary>
    public class MailRecipientListItemViewModel : ObrabexViewModelBase
    {
        private string _displayName;
        private string _address;
        /// <summary>
        /// The owning list that removes this item. The item only asks for removal and never changes
        /// a collection itself.
        /// </summary>
        private IContextActionHandler<MailRecipientListItemViewModel> _handler;
        private DelegateCommand _removeCommand;

        /// <summary>
        /// Constructor for <see cref="MailRecipientListItemViewModel"/>
        /// </summary>
        public MailRecipientListItemViewModel(IContextActionHandler<MailRecipientListItemViewModel> vm, MailRecipient recipient)
            : this(vm, recipient.Address)
        {
            // The chained constructor has already set Address and created the remove command. Only
            // the display name is added here. Items built from the address-only constructor keep a
            // null DisplayName.
            DisplayName = recipient.DisplayName;
        }

        /// <summary>
        /// Constructor for <see cref="MailRecipientListItemViewModel"/>
        /// </summary>
        public MailRecipientListItemViewModel(IContextActionHandler<MailRecipientListItemViewModel> vm, string address)
        {
            _handler = vm;
            Address = address;
            // The lambda captures this instance, so the handler receives the exact item whose
            // remove control was tapped.
            _removeCommand = new DelegateCommand(async () => await _handler.RemoveItem(this));
        }

        /// <summary>
        /// The display name from <see cref="MailRecipient.DisplayName"/>
        /// </summary>
        public string DisplayName { get => _displayName; set => SetProperty(ref _displayName, value); }

        /// <summary>
        /// Corresponding command for the x to remove the recipient
        /// </summary>
        public ICommand RemoveRecipient => _removeCommand;

        /// <summary>
        /// The address of the recipient
        /// </summary>
        public string Address { get => _address; set => SetProperty(ref _address, value); }

        /// <summary>
        /// Converts current instance into a <see cref="MailRecipient"/> model for forwarding to the server for validation
        /// </summary>
        public MailRecipient ToCoreModel()
        {
            // Address is passed first and DisplayName second. An item built from a bare address
            // gives a MailRecipient with a null display name.
            return new MailRecipient(Address, DisplayName);
        }
    }
}
