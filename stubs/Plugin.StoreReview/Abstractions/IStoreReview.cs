// Stand-in for Plugin.StoreReview's IStoreReview: asks the app store for its review prompt.
using System.Threading.Tasks;

namespace Plugin.StoreReview.Abstractions
{
    public interface IStoreReview
    {
        Task RequestReview(bool testMode);
    }
}
