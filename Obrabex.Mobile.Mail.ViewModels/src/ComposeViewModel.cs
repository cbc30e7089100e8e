/*
 * Drives the email compose screen: on navigation it loads the active mailbox, the source message
 * and the classifications, then fills recipients, subject, body and attachments according to the
 * compose type. Sending runs a chain of checks in which each confirmation alert calls the same
 * method again with the confirmed check skipped, then builds the message, has the encryption
 * service prepare it and hands it to the mailbox. The fields _sendType, _isExternal and _messageId
 * are set during navigation and read later by both sending and draft saving. Leaving the page
 * saves a draft unless the message was sent, a picker is open or the mailbox is Office 365. New
 * attachments are matched by Id to drop duplicates and checked against the server size limit or a
 * 10 MB fallback.
 */
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.AppModel;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials.Interfaces;

namespace Obrabex.Mobile.Mail.ViewModels
{
    /// <summary>
    /// Also acts as the classification select handler: it raises SelectItem with the choices, and
    /// the picked item comes back through ItemSelected.
    /// </summary>
    public class ComposeViewModel : ObrabexNavViewModel<IComposeNavigationInfo>, IComposer, ISelectHandler<Obrabex.Mobile.Common.Models.Classification, SelectClassificationEventArgs>, IPageLifecycleAware, IDestructible
    {
        const string GenericAlertTitle = "Unable to send message";
        /// <summary>
        /// Equals 10,485,760 bytes and is used only while MaxMessageLimit is null, which means the
        /// mailbox reported no limit or has not answered yet.
        /// </summary>
        const long DefaultMessageSizeLimit = 10 * 1024 * 1024; // some servers have a default max of 10MB

        readonly IAnalyticsService _analyticsService;
        readonly DelegateCommand _attachFile;
        readonly DelegateCommand _changeClassification;
        readonly IMailEncryptionService _encryption;
        readonly IEventAggregator _eventAggregator;
        readonly IMailboxProvider _mailboxProvider;
        readonly DelegateCommand<IMailAttachment> _removeAttachment;
        readonly DelegateCommand _sendCommand;
        readonly IMainThread _mainThread;

        RecipientCollectionViewModel _bcc;
        string _body;
        RecipientCollectionViewModel _cc;
        Obrabex.Mobile.Common.Models.Classification _classification;
        bool _expandRecipients;
        bool _hasAttachments;
        bool _inProgress;
        /// <summary>
        /// Set just before a file or photo picker opens, so that OnDisappearing, which fires when
        /// the picker covers the page, skips the draft save; HandleNewAttachments and the picker
        /// error paths clear it.
        /// </summary>
        bool _isAttachingFile;
        /// <summary>
        /// True when the source message is external or encrypted; this forces SendType.External and
        /// a null SourceId for both sending and draft saving.
        /// </summary>
        bool _isExternal;
        bool _labelsExist;
        IMailbox _mailbox;
        long? _maxMessageLimit;
        /// <summary>
        /// Id of the source message; it becomes SourceId for replies and forwards, DraftMessageId
        /// when a draft is sent, and an argument to SaveToDrafts.
        /// </summary>
        string _messageId;
        string _progressText;
        MailRecipient _sender;
        /// <summary>
        /// Reset to External in Initialize and changed only by the reply, reply-all and forward
        /// prefill methods.
        /// </summary>
        SendType _sendType;
        bool _showConfigureMailbox;
        string _subject;
        RecipientCollectionViewModel _to;

        public ObrabexObservableCollection<IMailAttachment> Attachments { get; } = new ObrabexObservableCollection<IMailAttachment>();
        public bool IsSent { get; private set; }
        public bool IsLoading { get; private set; }
        /// <summary>
        /// The lazy getters cover access before navigation completes; OnNavigatedTo replaces all
        /// three collections with new ones bound to the mailbox it has just fetched.
        /// </summary>
        public RecipientCollectionViewModel To { get => _to ?? (_to = new RecipientCollectionViewModel(_mailbox, Logger, DeviceServices, _mainThread)); set => SetProperty(ref _to, value); }
        public RecipientCollectionViewModel Cc { get => _cc ?? (_cc = new RecipientCollectionViewModel(_mailbox, Logger, DeviceServices, _mainThread)); set => SetProperty(ref _cc, value); }
        public RecipientCollectionViewModel Bcc { get => _bcc ?? (_bcc = new RecipientCollectionViewModel(_mailbox, Logger, DeviceServices, _mainThread)); set => SetProperty(ref _bcc, value); }
        public string Subject { get => _subject; set => SetProperty(ref _subject, value); }
        public string Body { get => _body; set => SetProperty(ref _body, value); }
        public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }
        public bool InProgress { get => _inProgress; set => SetProperty(ref _inProgress, value); }
        public bool LabelsExist { get => _labelsExist; set => SetProperty(ref _labelsExist, value); }
        public bool HasAttachments { get => _hasAttachments; set => SetProperty(ref _hasAttachments, value); }
        public long? MaxMessageLimit { get => _maxMessageLimit; set => SetProperty(ref _maxMessageLimit, value); }
        public Obrabex.Mobile.Common.Models.Classification Classification { get => _classification; set => SetProperty(ref _classification, value); }
        public bool ExpandRecipients { get => _expandRecipients; set => SetProperty(ref _expandRecipients, value); }
        public bool ShowConfigureMailbox { get => _showConfigureMailbox; set => SetProperty(ref _showConfigureMailbox, value); }

        public ICommand Send => _sendCommand;
        public ICommand ChangeClassification => _changeClassification;
        public ICommand AttachFile => _attachFile;
        public ICommand RemoveAttachment => _removeAttachment;

        public event EventHandler<SelectClassificationEventArgs> SelectItem;
        public event EventHandler OnBeforeSending;
        public event EventHandler SendingWithInvalidRecipients;

        public ComposeViewModel(
            IMailEncryptionService encryptionServices,
            IEventAggregator eventAggregator,
            INavigationService navigationService,
            ILogger logger,
            IStringLocalizer localizer,
            IDeviceServices deviceServices,
            IMailboxProvider mailboxProvider,
            IAnalyticsService analyticsService,
            IMainThread mainThread)
            : base(navigationService, deviceServices, logger, localizer)
        {
            _encryption = encryptionServices;
            _eventAggregator = eventAggregator;
            _mailboxProvider = mailboxProvider;
            _analyticsService = analyticsService;
            _mainThread = mainThread;

            // ObservesProperty raises CanExecuteChanged whenever IsSending changes, so the send
            // button is disabled while a send or its confirmation chain is running, which blocks
            // double taps.
            _sendCommand = new DelegateCommand(OnSend, () => !IsSending).ObservesProperty(() => IsSending);
            _changeClassification = new DelegateCommand(OnChangeClassification);
            _attachFile = new DelegateCommand(OnAttachFile);
            _removeAttachment = new DelegateCommand<IMailAttachment>(OnRemoveAttachment);
        }

        void ISelectHandler<Obrabex.Mobile.Common.Models.Classification, SelectClassificationEventArgs>.ItemSelected(Obrabex.Mobile.Common.Models.Classification classification)
        {
            Classification = classification;
        }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);

            // Drafts show a loading state until ComposeDraft has applied the stored content and
            // cleared this flag.
            if (NavInfo.Type == ComposeType.Draft)
            {
                IsLoading = true;
            }

            _sendType = SendType.External;

            var mailboxType = DeviceServices.Settings.GetMailboxType();

            // When the device supports MAM but is not enrolled, Initialize stops here, so no
            // restart subscription is made and Destroy has nothing to remove.
            if(DeviceServices.MAMProvider.IsMAMSupported && !DeviceServices.MAMProvider.IsEnrolled)
            {
                ShowConfigureMailbox = false;
                return;
            }
            if (mailboxType == MailboxType.Imap || mailboxType == MailboxType.Exchange)
            {
                ShowConfigureMailbox = false;
                // For IMAP and Exchange an app restart saves the current content as a draft; the
                // token is kept so Destroy can unsubscribe.
                _appRestartingEventToken = _eventAggregator.GetEvent<AppRestartingEvent>().Subscribe(SaveDraft);
            }
            else
            {
                var appMode = DeviceServices.Settings.GetAppMode();
                // The configure popup is offered only outside Inexpensive mode and only until the
                // user has dismissed it, as recorded by the stored setting.
                ShowConfigureMailbox = appMode != ApplicationMode.Inexpensive && DeviceServices.Settings.GetValueAsBool("SDX_DISMISSED_CONFIGURE_MAILBOX") == false;
            }            
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            // Returning from a popup or picker must not rebuild the collections or prefill the
            // fields again, otherwise the user's edits would be lost.
            if (parameters.GetNavigationMode() == Prism.Navigation.NavigationMode.Back)
            {
                return;
            }

            try
            {
                _mailbox = _mailboxProvider.GetActiveMailbox();
                if (_mailbox != null)
                {
                    // With no active mailbox _sender stays null, and drafts and sent messages then
                    // carry no sender.
                    _sender = await _mailbox.GetAccountDetails();
                }

                To = new RecipientCollectionViewModel(_mailbox, Logger, DeviceServices, _mainThread);
                Cc = new RecipientCollectionViewModel(_mailbox, Logger, DeviceServices, _mainThread);
                Bcc = new RecipientCollectionViewModel(_mailbox, Logger, DeviceServices, _mainThread);

                var source = await NavInfo.GetSource();

                _messageId = source?.Id;
                // For example, an internal but encrypted source message still sets _isExternal, so
                // replies to it go out as external with no source id.
                _isExternal = (source?.IsExternal ?? false) || (source?.IsEncrypted() ?? false);

                var classifications = await _encryption.GetClassifications();

                Classification = GetClassificationOrDefault(classifications, source);

                var mailboxType = DeviceServices.Settings.GetMailboxType();
                var mailboxMode = DeviceServices.Settings.GetMailboxMode();

                // Labels are shown only when the mailbox is not Office 365, is not in
                // SecureEnvelope mode and at least one classification is visible.
                LabelsExist = mailboxType != MailboxType.Office365
                    && mailboxMode != MailboxMode.SecureEnvelope
                    && classifications.Any(x => x.IsVisible);

                IsSent = false;

                InitializeMessage(source);

                // The size lookup, attachments passed in by navigation and contact loading run in
                // the background; property changes are posted to the main thread, and the
                // attachments are posted after the limit so the size check can use it.
                ObrabexNotifyTask.Create(async () =>
                {
                    var maxSize = _mailbox != null ? await _mailbox.MaxMessageSizeAsync() : (long?)null;

                    _mainThread.BeginInvokeOnMainThread(() =>
                    {
                        MaxMessageLimit = maxSize;
                    });

                    if (NavInfo.Attachments != null && NavInfo.Attachments.Any())
                    {
                        _mainThread.BeginInvokeOnMainThread(() =>
                        {
                            HandleNewAttachments(NavInfo.Attachments);
                        });
                    }

                    if (mailboxType == MailboxType.Office365)
                    {
                        await DeviceServices.Contacts.LoadContacts();
                    }
                });

                // The popup opens only after the compose state has been set up, so the form behind
                // it is already filled.
                if(ShowConfigureMailbox)
                {
                    await NavigationService.NavigateAsync("ConfigureMailboxPopup");
                }
            }
            catch (TokenExpiredException)
            {
                // On an expired token the page is closed first, then the alert's callback rebuilds
                // credentials from the cached email and server with no password and resets
                // navigation to the identity page, carrying the original hint.
                await NavigationService.GoBackAsync();

                Logger.LogInformation(CoreLoggingEventCodes.TokenExpired, "Token expired, authentication is required");

                DeviceServices.Messaging.ShowSessionExpiredAlert(Localizer, async () =>
                {
                    var cachedCredential = await DeviceServices.Credentials.GetCredentials(CredentialType.Obrabex);
                    var credential = new Credentials(cachedCredential.Email, null, cachedCredential.Server);

                    var navInfo = new ObrabexIdentityNavigationInfo(credential, AuthFlags.Push, NavInfo.Hint);

                    await NavigationService.NavigateAsync($"/{Parameters.NavigationPage}/{Parameters.ObrabexIdentityPage}", CreateNavigationParams(navInfo));
                });
            }
            catch (Exception ex)
            {
                // Any other failure is only logged; the page stays open with whatever had been
                // filled before the exception.
                Logger.LogWarning(CoreLoggingEventCodes.ComposeInitializationFailed, ex, "Initialization of Compose ViewModel failed.");
            }
            finally
            {
                InProgress = false;
            }
        }

        public void OnDisappearing()
        {
            var mailboxType = DeviceServices.Settings.GetMailboxType();

            // Office 365 never saves drafts here, and a sent message or an open picker is not a
            // reason to save one.
            if (IsSent
                || _isAttachingFile
                || mailboxType == MailboxType.Office365)
            {
                return;
            }

            SaveDraft();

            // The dispatchers are stopped only on the path that saves a draft; OnAppearing
            // restarts them when the page returns.
            To?.StopDispatcher();
            Cc?.StopDispatcher();
            Bcc?.StopDispatcher();
        }

        public void OnAppearing()
        {
            To?.StartDispatcher();
            Cc?.StartDispatcher();
            Bcc?.StartDispatcher();
        }

        void SaveDraft()
        {
            // A null subject or body becomes an empty string, so drafts can be saved from an
            // untouched form.
            var message = new MailMessage
            {
                Sender = _sender,
                Subject = Subject ?? "",
                To = To?.Recipients.ToArray(),
                Cc = Cc?.Recipients.ToArray(),
                Bcc = Bcc?.Recipients.ToArray(),
                MessageBody = MessageBody.CreateFromPlainText(Body ?? "")
            };

            message.Attachments.AddRange(Attachments);

            // A classification is stored with the draft only when it is a visible one.
            if (_classification?.IsVisible == true)
            {
                message.Classification = new MessageClassification
                {
                    Id = _classification?.Id
                };
            }

            // The save runs as a background task, so the page is not held up while it disappears;
            // the message and id are captured at the time of the call.
            ObrabexNotifyTask.Create(async () =>
            {
                await OnDraftSave(message, _messageId);
            });
        }

        async Task OnDraftSave(IMailMessage message, string messageId)
        {
            try
            {
                // External or encrypted sources force External; otherwise the draft keeps the
                // reply, reply-all or forward type chosen during prefill.
                await _mailbox.SaveToDrafts(message, _isExternal ? SendType.External : _sendType, messageId);

                _eventAggregator.GetEvent<EmailMessageEvent>().Publish(EmailMessageEventType.SavedToDrafts);

                // Attachments are removed from device storage only after a successful save, so a
                // failed save leaves them in place.
                DeviceServices.Storage.RemoveAttachments(Attachments);
            }
            catch (ConnectionException)
            {
                Logger.SendingMessageFailedNoConnectivity();
                DeviceServices.Messaging.ShowOfflineAlert(Localizer, Localize("Unable to save draft"));
            }
            catch(Exception ex)
            {
                Logger.LogWarning(CoreLoggingEventCodes.FailedToSaveMessageToDrafts, ex, "Unable to save message to drafts folder");
            }
        }

        async void OnSend() => await OnSend(false, false);

        /// <summary>
        /// Each check that needs confirmation shows an alert, clears IsSending and returns; the
        /// alert's Send action calls this method again with that check skipped and the other flag
        /// carried over. For example, an invalid address plus an empty subject runs (false,false),
        /// then (true,false), then (true,true), which sends.
        /// </summary>
        async Task OnSend(bool skipInvalidRecipientsCheck, bool skipEmptySubjectCheck)
        {
            IsSending = true;
            Logger.SendingMessage();

            // Raised before any check, so subscribers can act before the recipient lists are
            // inspected.
            OnBeforeSending?.Invoke(this, EventArgs.Empty);

            // A message with no recipients in To, Cc and Bcc cannot be sent; unlike the later
            // checks, this alert offers no way to send anyway.
            if (!To.Recipients.Any() &&
                !Cc.Recipients.Any() &&
                !Bcc.Recipients.Any())
            {
                DeviceServices.Messaging.ShowAlert(
                    Localize(GenericAlertTitle),
                    Localize("Cannot send email without at least one recipient"),
                    new AlertAction(Localizer.Localize("OK")));

                IsSending = false;
                return;
            }

            if (!skipInvalidRecipientsCheck)
            {
                if (To.HasIncompleteEntry || Cc.HasIncompleteEntry || Bcc.HasIncompleteEntry)
                {
                    DeviceServices.Messaging.ShowAlert(
                        Localize(GenericAlertTitle),
                        Localize("One or more email addresses do not appear to be valid. Do you want to send anyway?"),
                        new AlertAction(Localize("Send"), async () =>
                        {
                            // Raised only after the user confirms sending with invalid addresses.
                            SendingWithInvalidRecipients?.Invoke(this, EventArgs.Empty);
                            await OnSend(skipInvalidRecipientsCheck: true, skipEmptySubjectCheck: skipEmptySubjectCheck);
                        }),
                    new AlertAction(Localize("Cancel")));

                    IsSending = false;
                    return;
                }
            }

            if (!skipEmptySubjectCheck && string.IsNullOrEmpty(Subject))
            {
                DeviceServices.Messaging.ShowAlert(
                    Localize(GenericAlertTitle),
                    Localize("Do you want to send this email without a subject"),
                    new AlertAction(Localize("Send"), async () =>
                    {
                        await OnSend(skipInvalidRecipientsCheck, skipEmptySubjectCheck: true);
                    }),
                    new AlertAction(Localize("Cancel"), ActionType.Cancel, null));
                IsSending = false;
                return;
            }

            await SendMessage();
        }

        bool _isSending;
        public bool IsSending { get => _isSending; set => SetProperty(ref _isSending, value); }


        async Task SendMessage()
        {
            // Hiding the keyboard first keeps it from covering the progress and error alerts.
            DeviceServices.Keyboard.Hide();

            try
            {
                var emailMessage = await PrepareMessage();

                // Sending a draft carries the draft's id along with the new message.
                if(NavInfo.Type == ComposeType.Draft)
                {
                    emailMessage.DraftMessageId = _messageId;
                }

                await _mailbox?.SendMessage(emailMessage);

                // IsSent is set before navigating back, so the OnDisappearing that follows does
                // not save the sent message as a draft.
                IsSent = true;

                DeviceServices.Storage.RemoveAttachments(Attachments);
                _eventAggregator.GetEvent<EmailMessageEvent>().Publish(EmailMessageEventType.Sent);

                // Analytics are raised only when the prepared message carries registration info.
                if (emailMessage.RegistrationInfo != null)
                {
                    await RaiseAnalyticsEvent();
                }

                // The previous page receives IsSent, which is true at this point.
                await NavigationService.GoBackAsync(CreateNavBackParams(IsSent));
            }
            catch (TokenExpiredException)
            {
                // The alert is marshalled to the main thread; unlike the expired-token path during
                // navigation, the compose page stays open and no hint is passed on.
                await _mainThread.InvokeOnMainThreadAsync(() =>
                {
                    DeviceServices.Messaging.ShowSessionExpiredAlert(Localizer, async () =>
                    {
                        var cachedCredential = await DeviceServices.Credentials.GetCredentials(CredentialType.Obrabex);
                        var credential = new Credentials(cachedCredential.Email, null, cachedCredential.Server);

                        var navInfo = new ObrabexIdentityNavigationInfo(credential, AuthFlags.Push, null);
                        await NavigationService.NavigateAsync($"/{Parameters.NavigationPage}/{Parameters.ObrabexIdentityPage}", CreateNavigationParams(navInfo));
                    });
                });
            }
            catch (CredentialException ex)
            {
                // Credential failures are logged without an alert.
                Logger.SendingMessageFailed(ex);
            }
            catch (ConnectionException)
            {
                Logger.SendingMessageFailedNoConnectivity();
                DeviceServices.Messaging.ShowOfflineAlert(Localizer, Localize(GenericAlertTitle));
            }
            catch (Exception ex)
            {
                Logger.SendingMessageFailed(ex);

                var alertMessage = Localize("The message cannot be sent at this time. Please try again.");
                // A package preparation failure shows its own message as the fallback text, which
                // ExceptionTranslator may still replace.
                if (ex is PreparePackageException)
                {
                    alertMessage = ex.Message;
                }

                DeviceServices.Messaging.ShowAlert(GenericAlertTitle, ExceptionTranslator.Current.ToUIMessage(ex, alertMessage), new AlertAction(Localizer.Localize("Dismiss")));

            }
            finally
            {
                // Runs on success and on every failure path, so the progress overlay and the send
                // button are always reset.
                InProgress = false;
                IsSending = false;
            }
        }

        async Task RaiseAnalyticsEvent()
        {
            // An empty or whitespace event name for the compose type means no analytics event.
            var analyticsEvent = NavInfo.Type.GetAnalyticsEvent();
            if (!string.IsNullOrWhiteSpace(analyticsEvent))
            {
                await _analyticsService.RaiseEvent(analyticsEvent);
            }
        }

        async Task<ISentMailMessage> PrepareMessage()
        {
            // Each send gets a fresh Guid id in "N" format (32 hex digits without hyphens) and is
            // stamped as read with the current UTC time.
            var message = new MailMessage
            {
                Id = Guid.NewGuid().ToString("N"),
                Read = true,
                TimeUtc = DateTime.UtcNow,
                Sender = _sender,
                Subject = Subject,
                To = To.Recipients.ToArray(),
                Cc = Cc.Recipients.ToArray(),
                Bcc = Bcc.Recipients.ToArray(),
                MessageBody = MessageBody.CreateFromPlainText(Body ?? string.Empty),
                MessageType = MessageType.Original
            };

            if (Attachments.Count > 0)
            {
                message.Attachments.AddRange(Attachments);
            }

            // The progress overlay appears only once the message is built; if preparation throws,
            // the finally block in SendMessage hides it again.
            ProgressText = Localizer.Localize("Sending...");

            InProgress = true;

            var sentMessage = await _encryption.PrepareMessage(message, _classification?.Id);

            // For example, forwarding an internal message gives SendType.Forward with SourceId set
            // to _messageId, while a new message stays External with no SourceId.
            if (_isExternal)
            {
                sentMessage.SourceId = null;
                sentMessage.SendType = SendType.External;
            }
            else
            {
                sentMessage.SendType = _sendType;
                sentMessage.SourceId = _sendType == SendType.External ? null : _messageId;
            }

            // The classification on the prepared content is always overwritten with the current
            // choice, even when that is null.
            sentMessage.Content.Classification = new MessageClassification { Id = _classification?.Id };

            return sentMessage;
        }

        /// <summary>
        /// Only visible classifications are offered; the user's pick comes back through
        /// ItemSelected.
        /// </summary>
        async void OnChangeClassification()
        {
            try
            {
                IEnumerable<Obrabex.Mobile.Common.Models.Classification> classifications = await _encryption.GetClassifications();
                classifications = classifications.Where(c => c.IsVisible);
                this.SelectItem?.Invoke(this, new SelectClassificationEventArgs(classifications));
            }
            catch (Exception ex)
            {
                Logger.FailedChangingMessageClassification(ex);
                DeviceServices.Messaging.ShowAlert(Localize("Failed changing classification"), Localize("The classification for this message cannot currently be changed. Please try again."), new AlertAction(Localizer.Localize("Dismiss")));
            }
        }

        /// <summary>
        /// New messages and any other type fall through with no prefill, so _sendType stays
        /// External from Initialize.
        /// </summary>
        void InitializeMessage(IMailMessage message)
        {
            switch (NavInfo.Type)
            {
                case ComposeType.Reply:
                    ComposeReply(message);
                    break;

                case ComposeType.ReplyAll:
                    ComposeReplyAll(message);
                    break;

                case ComposeType.Forward:
                    ComposeForward(message);
                    break;

                case ComposeType.Draft:
                    ComposeDraft(message);
                    break;

                default:
                    break;
            }
        }

        private void ComposeReply(IMailMessage message)
        {
            // The send type is set before the null check, so a reply whose source failed to load
            // is still sent as a reply.
            _sendType = SendType.Reply;

            if (message is null)
            {
                return;
            }

            To.Recipients.Add(message.Sender);
            Subject = message.GetReplySubject("RE:");
            Body = message.BuildReplyForwardBody(Localizer).PlainText;
        }

        private void ComposeReplyAll(IMailMessage message)
        {
            _sendType = SendType.ReplyAll;

            if (message is null)
            {
                return;
            }

            // Example: a message from A to me and B, with A and C in Cc, gives To: A, B and Cc: C,
            // because the current user and the original sender are filtered out and
            // AddRangeDistinct drops duplicates.
            if (!_sender.Equals(message.Sender))
            {
                To.Recipients.Add(message.Sender);
            }

            To.AddRangeDistinct(message.To.EmptyIfNull().Where(r => !r.Equals(_sender)));
            Cc.AddRangeDistinct(message.Cc.EmptyIfNull().Where(r => !r.Equals(_sender) && !r.Equals(message.Sender)));

            Subject = message.GetReplySubject("RE:");
            Body = message.BuildReplyForwardBody(Localizer).PlainText;
            // The recipient area opens expanded when reply-all has filled Cc.
            ExpandRecipients = Cc.Recipients.Count > 0;
        }

        private void ComposeForward(IMailMessage message)
        {
            _sendType = SendType.Forward;

            if (message is null)
            {
                return;
            }

            // A forward gets no recipients, only the prefixed subject, the quoted body and any
            // source attachments.
            Subject = message.GetForwardSubject("FW:");
            Body = message.BuildReplyForwardBody(Localizer).PlainText;

            if (!message.Attachments.EmptyIfNull().Any())
            {
                return;
            }

            Attachments.AddRange(message.Attachments);
            HasAttachments = true;
        }

        private void ComposeDraft(IMailMessage message)
        {
            if (message is null)
            {
                return;
            }

            // Every stored field is restored as it was saved, with no filtering of recipients.
            To.Recipients.AddRange(message.To.EmptyIfNull());
            Cc.Recipients.AddRange(message.Cc.EmptyIfNull());
            Bcc.Recipients.AddRange(message.Bcc.EmptyIfNull());
            Subject = message.Subject;
            Body = message.MessageBody?.PlainText;
            Attachments.AddRange(message.Attachments);
            HasAttachments = Attachments.Count > 0;

            IsLoading = false;
            // Recipients are expanded when the draft has Cc or Bcc entries, so they are not
            // hidden.
            ExpandRecipients = Cc.Recipients.Count > 0 || Bcc.Recipients.Count > 0;
        }

        void OnAttachFile()
        {
            var alerts = new List<AlertAction>
            {
                new AlertAction(Localize("Attach File"), ChooseFile),
                new AlertAction(Localize("Choose Photo from Library"), ChoosePhoto),
                new AlertAction(Localize("Cancel"), ActionType.Cancel, null)
            };

            // The sheet offers file or photo; each handler opens a picker that reports back
            // through HandleNewAttachments.
            DeviceServices.Messaging.ShowActionSheet(null, null, alerts.ToArray());
        }

        void ChoosePhoto()
        {
            try
            {
                // The flag is set before the picker opens; it is cleared here only if opening the
                // picker throws.
                _isAttachingFile = true;
                DeviceServices.AttachmentHandler.AttachPhotoFromLibrary(HandleNewAttachments);
            }
            catch (Exception ex)
            {
                Logger.FailedAttachingFileToMessage(ex);
                DeviceServices.Messaging.ShowAlert(Localize("Error"), Localize("Attaching photo to email message failed"), new AlertAction(Localizer.Localize("Dismiss")));
                _isAttachingFile = false;
            }
        }

        void ChooseFile()
        {
            try
            {
                _isAttachingFile = true;
                DeviceServices.AttachmentHandler.AttachFileFromDevice(HandleNewAttachments);
            }
            catch (Exception ex)
            {
                Logger.FailedAttachingFileToMessage(ex);

                // The exception text is matched by prefix; on a match under MAM the flag is reset
                // and the generic alert is skipped.
                string platformAlertMessage = "Could not initialize an instance of the type 'Obrabex.Mobile.iOS.ViewControllers.SdxDocumentPickerViewController'";

                if (DeviceServices.MAMProvider.IsMAMSupported //ios application is CHOWN'd
                    && ex.Message.StartsWith(platformAlertMessage)) //platform is showing an alert to user
                {
                    _isAttachingFile = false;
                    return;
                }

                DeviceServices.Messaging.ShowAlert(Localize("Error"), Localize("Attaching file to email message failed"), new AlertAction(Localizer.Localize("Dismiss")));
                _isAttachingFile = false;
            }
        }

        /// <summary>
        /// Duplicates are dropped by case-insensitive Id. With a known limit, attachments within it
        /// are added and an oversize batch is refused with an alert; with no limit, the 10 MB
        /// default allows Add anyway. Example: 6 MB already attached plus 5 MB new is 11,534,336
        /// bytes, over 10,485,760, so the alert shows 11 MB.
        /// </summary>
        void HandleNewAttachments(IEnumerable<IMailAttachment> attachments)
        {
            if (attachments != null)
            {
                var newAttachments = attachments.Where(a => !Attachments.Any(x => x.Id.Equals(a.Id, StringComparison.InvariantCultureIgnoreCase))).ToList();

                if (newAttachments.Any())
                {
                    if (MaxMessageLimit != null)
                    {
                        // Bytes are converted to MB for display, for example 36,700,160 /
                        // 1,048,576 = 35, shown as 35 MB.
                        var maxSize = (double)MaxMessageLimit / Math.Pow(1024, 2);
                        var alertMessage = Localize($"Unable to add attachment(s). The total size for all attachments must be less than {maxSize:N0} MB");

                        if (shouldWarnOnAttachmentSize(newAttachments, MaxMessageLimit.Value))
                        {
                            DeviceServices.Messaging.ShowAlert(Localize("Warning"), alertMessage, new AlertAction(Localize("OK")));
                        }
                    }
                    else
                    {
                        // Sums the existing and new attachments only to show the total in the
                        // warning; the size check itself happens in shouldWarnOnAttachmentSize.
                        var totalSize = Attachments.Sum(x => x.Size) + newAttachments.Sum(a => a.Size);
                        var defaultSize = (double)totalSize / Math.Pow(1024, 2);

                        var defaultMessage = Localize($"These attachments may be too large ({defaultSize:N0} MB) to send via email. Please check the message size limit on your exchange server");

                        if (shouldWarnOnAttachmentSize(newAttachments, DefaultMessageSizeLimit))
                        {
                            DeviceServices.Messaging.ShowAlert(Localize("Warning"), defaultMessage,
                                    new AlertAction(Localize("Add"), ActionType.Default, () =>
                                    {
                                        Attachments.AddRange(newAttachments);
                                        HasAttachments = true;
                                    }),
                                    new AlertAction(Localize("Remove"), ActionType.Destructive, null));
                        }
                    }
                }
            }
            // Cleared on every callback, including a null list from a cancelled picker.
            _isAttachingFile = false;
        }

        /// <summary>
        /// Has side effects: when the combined size is within the limit it adds the attachments and
        /// returns false; only a total strictly greater than the limit returns true and adds
        /// nothing, so a total equal to the limit is accepted.
        /// </summary>
        bool shouldWarnOnAttachmentSize(IList<IMailAttachment> attachments, long limit)
        {
            var total = Attachments.Sum(x => x.Size) + attachments.Sum(a => a.Size);

            if (total > limit)
            {
                return true;
            }

            Attachments.AddRange(attachments);
            HasAttachments = true;

            return false;
        }

        void OnRemoveAttachment(IMailAttachment attachment)
        {
            // The match is by case-insensitive Id rather than by reference, so an equivalent
            // attachment instance still removes the stored one.
            var existing = Attachments.FirstOrDefault(x => x.Id.Equals(attachment.Id, StringComparison.InvariantCultureIgnoreCase));

            if (existing != null)
            {
                Attachments.Remove(existing);
                HasAttachments = Attachments.Count > 0;
            }
        }

        Obrabex.Mobile.Common.Models.Classification GetClassificationOrDefault(IEnumerable<Obrabex.Mobile.Common.Models.Classification> classifications, IMailMessage source)
        {
            // Drafts keep the stored classification, or the extension's default when it has no id;
            // new messages take the first default; replies and forwards take the default reply
            // classification when the source is encrypted, otherwise the default.
            if (NavInfo.Type == ComposeType.Draft)
            {
                return classifications.GetClassificationByIdOrDefault(source?.Classification?.Id);
            }
            if (NavInfo.Type == ComposeType.New)
            {
                return classifications.FirstOrDefault(x => x.IsDefault);
            }
            return classifications.FirstOrDefault(x => source.IsEncrypted() ? x.IsDefaultReply : x.IsDefault);
        }

        SubscriptionToken _appRestartingEventToken;

        public void Destroy()
        {
            // The token exists only when Initialize took the IMAP or Exchange path.
            if(_appRestartingEventToken != null)
            {
                _eventAggregator.GetEvent<AppRestartingEvent>().Unsubscribe(_appRestartingEventToken);
            }
        }
    }
}
