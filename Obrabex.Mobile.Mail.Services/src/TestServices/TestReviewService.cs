/*
 * Implements the review request as a no-op that completes at once.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestReviewService : IReviewService
    {
        public Task RequestReview()
        {
            return Task.CompletedTask;
        }
    }
}
