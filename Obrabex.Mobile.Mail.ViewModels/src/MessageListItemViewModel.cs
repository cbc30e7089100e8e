/*
 * One row of the message list. Its swipe and context actions (mark read or unread, move, delete,
 * retry sending) hand the message id to the handlers that the list sets; the item changes nothing
 * itself. Self lets a converter bind to the whole row.
 */
using System;
using System.Windows.Input;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Prism.Commands;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class MessageListItemViewModel : ObrabexViewModelBase
    {
        private string _subject;
        private string _preview;
        private MailRecipient _sender;
        private MailRecipient[] _to;
        private DateTime _timeUtc;
        private bool _isRead;
        private bool _isSelected;
        private bool _hasError;

        public MessageListItemViewModel()
        {
            // Each command reads its handler and Id when it runs, not at construction, so the list
            // can set them after creating the item. MarkEmail also passes the current IsRead, and
            // the item never changes IsRead itself.
            MarkEmail = new DelegateCommand(async () => await MarkEmailHandler.MarkItem(Id, IsRead));
            Move = new DelegateCommand(async () => await MoveHandler.MoveItem(Id));
            Delete = new DelegateCommand(async () => await DeleteHandler.RemoveItem(Id));
            Retry = new DelegateCommand(async () => await RetryHandler.RetryItem(Id));
        }

        /// <summary>
        /// Id is the only value the commands hand over. It is a plain auto property, so changing it
        /// raises no change notification.
        /// </summary>
        public string Id { get; set; }

        public string Subject { get => _subject; set => SetProperty(ref _subject, value); }

        public string Preview { get => _preview; set => SetProperty(ref _preview, value); }

        public MailRecipient Sender { get => _sender; set => SetProperty(ref _sender, value); }

        public MailRecipient[] To { get => _to; set => SetProperty(ref _to, value); }

        public DateTime TimeUtc { get => _timeUtc; set => SetProperty(ref _timeUtc, value); }

        public bool IsRead { get => _isRead; set => SetProperty(ref _isRead, value); }

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        public bool HasError { get => _hasError; set => SetProperty(ref _hasError, value); }

        /// <summary>
        /// These auto properties raise no PropertyChanged, unlike the fields above, so a binding
        /// does not see a change made after it first reads them.
        /// </summary>
        public bool IsEncrypted { get; set; }

        public bool HasAttachments { get; set; }

        public bool IsGatewayRequest { get; set; }

        public MessageType MessageType { get; set; }

        /// <summary>
        /// Returns the item itself, so a binding path can pass the whole row, not one property, to
        /// a converter.
        /// </summary>
        public MessageListItemViewModel Self => this;

        /// <summary>
        /// The four handlers are set from outside and only called by the matching command below.
        /// </summary>
        public IContextActionHandler<string> MarkEmailHandler { get; set; }

        public IContextActionHandler<string> MoveHandler { get; set; }

        public IContextActionHandler<string> DeleteHandler { get; set; }

        public IContextActionHandler<string> RetryHandler { get; set; }

        public ICommand MarkEmail { get; }

        public ICommand Move { get; }

        public ICommand Delete { get; }

        public ICommand Retry { get; }
    }
}
