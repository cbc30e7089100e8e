using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Contracts;
using Plugin.StoreReview.Abstractions;

namespace Obrabex.Mobile.Mail.Services
{
    public class ReviewService : IReviewService
    {
        private readonly IStoreReview _storeReview;

        public ReviewService(IStoreReview storeReview)
        {
            _storeReview = storeReview;
        }

        /// <summary>
        /// Asks the app store to show its review prompt
        /// </summary>
        public Task RequestReview()
        {
            return _storeReview.RequestReview(false);
        }
    }
}
