/*
 * Wraps an IAccessRequest as a bindable list row, copying its id, time, address, name and message
 * once in the constructor. Only IsSelected raises change notifications, so the copied fields stay
 * as they were at construction.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using System;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class AccessRequestListItemViewModel : ObrabexViewModelBase, IAccessRequest
    {
        public AccessRequestListItemViewModel(IAccessRequest accessRequest)
        {
            Id = accessRequest.Id;
            CreatedUtc = accessRequest.CreatedUtc;
            EmailAddress = accessRequest.EmailAddress;
            DisplayName = accessRequest.DisplayName;

            Message = accessRequest.Message;
        }

        public Guid Id { get; set; }

        public DateTime CreatedUtc { get; set; }

        public string EmailAddress { get; set; }

        public string DisplayName { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Selection state for the list; it goes through SetProperty so bound controls update when
        /// it changes.
        /// </summary>
        bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
