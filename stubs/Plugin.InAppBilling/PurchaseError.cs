// Stand-in for Plugin.InAppBilling's PurchaseError: why the store refused a call.
namespace Plugin.InAppBilling
{
    public enum PurchaseError
    {
        BillingUnavailable,
        DeveloperError,
        GeneralError,
        PaymentNotAllowed,
        PaymentInvalid,
        ItemUnavailable,
        InvalidProduct,
        ProductRequestFailed,
        AppStoreUnavailable,
        ServiceUnavailable,
        AlreadyOwned,
        UserCancelled,
        RestoreFailed,
        NotOwned
    }
}
