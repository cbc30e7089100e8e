/*
 * Holds the string constants shared across the mail code. They cover local storage names, a folder
 * id, persona kinds, the app's URI scheme, in-app purchase product codes, sign-in scope lists and
 * gateway request verbs, grouped into nested classes by area.
 */
namespace Obrabex.Mobile.Mail.Common
{
    public static class Constants
    {
        public const string Mailboxes = "mailboxes";
        public const string Outbox = "outbox";
        public const string KeysDB = "keys.db";
        public const string RecentFolderId = "recent";
        public const string PersonPersona = "Person";
        public const string DistributionListPersona = "DistributionList";

        public const string Schema = "obrabex";
        /// <summary>
        /// Built at compile time from Schema, so changing Schema also changes this URI.
        /// </summary>
        public const string MobileUri = Schema + "://mobile.local";


        public class Android
        {
            public const string ViewMessageIntent = "ViewMessage";
        }

        public class Notifications
        {
            public const string EmailCountMetaData = "EmailCount";
        }

        public class InAppPurchasing
        {
            public const string AppleProductCode = "com.obrabex.mobile.switch.ebs_e";
            public const string GoogleProductCode = "com.obrabex.switchdroid.ebs_e1";
            public const string SalesforceSku = "EBS-E";
        }

        public class Scopes
        {
            /// <summary>
            /// C# has no const arrays, so the scope lists are static fields whose contents are read
            /// at run time.
            /// </summary>
            public static string[] EWS =
            {
                "https://outlook.office.com/EWS.AccessAsUser.All"
            };

            public static string[] GraphAPI =
            {
                "Mail.Read",
                "User.ReadBasic.All"
            };
        }

        public class GatewayRequest
        {
            public const string Approve = "Approve";
            public const string Reject = "Reject";
        }
    }
}
