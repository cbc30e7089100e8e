/*
 * A single asynchronous call that requests a review and returns no result.
 */
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IReviewService
    {
        Task RequestReview();
    }
}
