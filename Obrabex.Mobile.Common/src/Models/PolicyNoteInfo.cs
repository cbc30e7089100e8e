/*
 * A policy note that must be accepted before a package opens; BodyHtml is its text as shown. A note may ask a
 * question, in which case GetAcceptString turns the user's answer into the text sent back as acceptance;
 * IsAnswerAcceptable tells whether an answer fits the note's validation pattern, ValidationHint tells what a valid
 * answer is, and UseSystemPasswordChar hides the answer as it is typed.
 */
using System;

namespace Obrabex.Mobile.Common.Models
{
    public class PolicyNoteInfo
    {
        public PolicyNoteInfo(string id, string ordinalId, string bodyHtml, bool isOptional, bool isAccepted)
            : this(id, bodyHtml)
        {
            OrdinalId = ordinalId;
            IsOptional = isOptional;
            IsAccepted = isAccepted;
        }

        public PolicyNoteInfo(string id, string bodyHtml)
        {
            Id = id;
            BodyHtml = bodyHtml;
            IdWithoutCookie = id;
        }

        public string Id { get; }
        public string OrdinalId { get; }
        public string BodyHtml { get; }
        public bool IsOptional { get; }
        public bool IsAccepted { get; }

        public string IdWithoutCookie { get; set; }
        public bool IsQuestion { get; set; }
        public string Question { get; set; }
        public string ValidationHint { get; set; }
        public bool UseSystemPasswordChar { get; set; }
        public string AcceptText { get; set; }
        public string DenyText { get; set; }
        public Func<string, string> GetAcceptString { get; set; }
        public Func<string, bool> IsAnswerAcceptable { get; set; }
    }
}
