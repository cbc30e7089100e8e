/*
 * Raised when a package opens only after the listed policy notes are accepted.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    public class PolicyNotesRequiredException : MobileCoreException
    {
        public PolicyNotesRequiredException(string mediaId, string message, string[] requiredPolicyNotes, Exception inner)
            : base(message, inner)
        {
            MediaId = mediaId;
            RequiredPolicyNotes = requiredPolicyNotes;
        }

        public string MediaId { get; }
        public string[] RequiredPolicyNotes { get; }
    }
}
