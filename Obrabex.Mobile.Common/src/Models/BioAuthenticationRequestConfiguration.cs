/*
 * Settings for one device-authentication request: title and reason are fixed at construction, the
 * remaining options are settable, and a help-text holder is always created.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class BioAuthenticationRequestConfiguration
    {
        public BioAuthenticationRequestConfiguration(string title, string reason)
        {
            Reason = reason;
            Title = title;
            HelpTexts = new BioAuthenticationHelpTexts();
        }


        /// <summary>
        /// ConfirmationRequired starts true, while AllowAlternativeAuthentication starts false
        /// unless a caller changes it.
        /// </summary>
        public bool ConfirmationRequired { get; set; } = true;
        public string Title { get; }
        public string Reason { get; }

        // Some fingerprint specific
        public string CancelTitle { get; set; }
        public string FallbackTitle { get; set; }
        /// <summary>
        /// HelpTexts cannot be replaced; only its string properties can be filled in.
        /// </summary>
        public BioAuthenticationHelpTexts HelpTexts { get; }
        public bool AllowAlternativeAuthentication { get; set; }
    }

    public class BioAuthenticationHelpTexts
    {
        public string MovedTooFast { get; set; }
        public string MovedTooSlow { get; set; }
        public string Partial { get; set; }
        public string Insufficient { get; set; }
        public string Dirty { get; set; }

    }
}
