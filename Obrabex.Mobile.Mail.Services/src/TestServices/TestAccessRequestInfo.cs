/*
 * Plain data holder for an access request used by the test services, with settable properties
 * matching IAccessRequest.
 */
using System;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestAccessRequestInfo : IAccessRequest
    {
        public TestAccessRequestInfo()
        {

        }

        /// <summary>
        /// An omitted id or creation time is filled with a new Guid or the current UTC time. The
        /// parameterless constructor leaves both at their default values.
        /// </summary>
        public TestAccessRequestInfo(Guid? requestId = null, DateTime? createdUtc = null, string emailAddress = null,
            string displayName = null, string message = null)
        {
            Id = requestId ?? Guid.NewGuid();
            CreatedUtc = createdUtc ?? DateTime.UtcNow;
            EmailAddress = emailAddress;
            DisplayName = displayName;
            Message = message;
        }

        public Guid Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string EmailAddress { get; set; }
        public string DisplayName { get; set; }
        public string Message { get; set; }
    }
}
