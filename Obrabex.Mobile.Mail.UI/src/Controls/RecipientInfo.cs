/*
 * Pairs a mail recipient with a flag marking it as primary; both are set by the constructor and
 * can be changed afterwards.
 */
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    internal class RecipientInfo
    {
        #region Constructors

        public RecipientInfo(MailRecipient details, bool isPrimary)
        {
            Details = details;
            IsPrimary = isPrimary;
        }

        #endregion

        #region Properties

        public MailRecipient Details { get; set; }

        public bool IsPrimary { get; set; }

        #endregion
    }
}
