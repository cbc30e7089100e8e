/*
 * Fixed account addresses and receipt strings kept in one place, so that code and tests compare
 * against the same literals.
 */
namespace Obrabex.Mobile.Common
{
    /// <summary>
    /// Unlike CommonConstants, this class is not static, although its members are all const and are
    /// reached through the type name and copied into callers at build time.
    /// </summary>
    public class TestServiceKnownValues
    {
        public const string SubscribedUser = "subscribed@test.com";
        public const string UnsubscribedUser = "unsubscribed@test.com";      
        public const string TokenExpiredUser = "tokenexpired@test.com";      
        public const string DelayedTokenExpiredUser = "delayedtokenexpired@test.com";
        public const string SentPackageDelayedTokenExpiredUser = "spdelayedtoken@test.com";
        public const string AccessDeniedUser = "accessdenied@test.com";
        public const string GenericExceptionUser = "genericexception@test.com";
        public const string OfflineUser = "offline@test.com";
        public const string StoreErrorUser = "storeerror@test.com";
        public const string ExistingReaderUser = "reader@test.com";
        public const string ExistingReaderUserTokenExpired = "readerexpired@test.com";
        public const string ExistingReaderUserMissingCreds = "readernocreds@test.com";
        public const string LimitedSentPackageList = "limitedsent@test.com";
        /// <summary>
        /// ValidReceipt and InvalidReceipt are plain strings, not shaped like the addresses above.
        /// </summary>
        public const string ValidReceipt = "IAmValid";
        public const string InvalidReceipt = "IAmNotValid";
        public const string Obrabex2019 = "Obrabex.2019";
    }
}
