/*
 * Raised when a package opens only after the listed policy notes are accepted; InvalidAnswer says that they were
 * given, but a question's answer was refused.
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
        public bool InvalidAnswer { get; set; }
    }
}
