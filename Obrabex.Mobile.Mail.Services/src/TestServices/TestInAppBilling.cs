/*
 * Implements IInAppBilling with fixed answers so purchase flows run without a store. Connect,
 * acknowledge, consume and finish calls succeed at once, a purchase returns Purchased with a
 * constant token, and the purchase list is always the same two products. GetProductInfoAsync is
 * the only member that uses the device services: it reads the Exchange credentials to decide
 * whether to simulate a store failure.
 */
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestInAppBilling : IInAppBilling
    {
        private readonly IDeviceServices _deviceServices;
        public TestInAppBilling(IDeviceServices deviceServices)
        {
            _deviceServices = deviceServices;
        }
        public void Dispose()
        {
        }

        public Task<bool> AcknowledgePurchaseAsync(string purchaseToken)
        {
            return Task.FromResult(true);
        }

        public Task<bool> ConnectAsync(bool enablePendingPurchases = true)
        {
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            return Task.CompletedTask;
        }

        public async Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType,
            params string[] productIds)
        {
            // When the stored Exchange credential's email equals one specific value, this throws a
            // ServiceUnavailable purchase exception, so signing in with that account exercises the
            // store-error handling; every other account gets one fixed product, whatever itemType
            // and productIds were asked for.
            var credential = await _deviceServices.Credentials.GetCredentials(CredentialType.Exchange);
            if (credential.Email  == "storeerror@test.com")
            {
                throw new InAppBillingPurchaseException(PurchaseError.ServiceUnavailable);
            }

            return new List<InAppBillingProduct>()
            {
                new InAppBillingProduct() {Description = "This is my subscription", ProductId = "Wibble", LocalizedPrice = "£50"}
            };
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            // itemType is ignored; every query gets both purchases with the same token.
            return Task.FromResult((IEnumerable<InAppBillingPurchase>) new List<InAppBillingPurchase>()
            {
                new InAppBillingPurchase() {ProductId = "com.obrabex.mobile.switch.ebs_e", PurchaseToken = "IAmValid"},
                new InAppBillingPurchase() {ProductId = "com.obrabex.switchdroid.ebs_e1", PurchaseToken = "IAmValid"}
            });
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType,
            IInAppBillingVerifyPurchase verifyPurchase = null)
        {
            // productId and verifyPurchase are ignored, and the result carries no ProductId, only
            // the Purchased state and token.
            return Task.FromResult(new InAppBillingPurchase() {State = PurchaseState.Purchased, PurchaseToken = "IAmValid"});
        }

        public Task<bool> ConsumePurchaseAsync(string productId, string purchaseToken)
        {
            return Task.FromResult(true);
        }

        public Task<bool> FinishTransaction(InAppBillingPurchase purchase)
        {
            return Task.FromResult(true);
        }

        public Task<bool> FinishTransaction(string purchaseId)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Plain auto-property; nothing in this class reads it.
        /// </summary>
        public bool InTestingMode { get; set; }
    }
}
