/*
 * A policy note that must be accepted before a package opens. A note may ask a question, in which
 * case GetAcceptString turns the user's answer into the text sent back as acceptance.
 */
using System;

namespace Obrabex.Mobile.Common.Models
{
    public class PolicyNoteInfo
    {
        public PolicyNoteInfo(string id, string ordinalId, string text, bool isOptional, bool isAccepted)
            : this(id, text)
        {
            OrdinalId = ordinalId;
            IsOptional = isOptional;
            IsAccepted = isAccepted;
        }

        public PolicyNoteInfo(string id, string text)
        {
            Id = id;
            Text = text;
            IdWithoutCookie = id;
        }

        public string Id { get; }
        public string OrdinalId { get; }
        public string Text { get; }
        public bool IsOptional { get; }
        public bool IsAccepted { get; }

        public string IdWithoutCookie { get; set; }
        public bool IsQuestion { get; set; }
        public string Question { get; set; }
        public string AcceptText { get; set; }
        public string DenyText { get; set; }
        public Func<string, string> GetAcceptString { get; set; }
    }
}
