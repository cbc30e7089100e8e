// Stand-in for Plugin.InAppBilling's InAppBillingPurchaseException: a store call that failed, with its reason.
using System;

namespace Plugin.InAppBilling
{
    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error)
            : this(error, $"The store refused the call: {error}")
        {
        }

        public InAppBillingPurchaseException(PurchaseError error, string message)
            : base(message)
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }
}
