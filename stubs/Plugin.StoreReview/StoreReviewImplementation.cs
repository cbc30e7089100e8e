// Stand-in for Plugin.StoreReview's StoreReviewImplementation: this host has no app store to show a review
// prompt, so a review request is written to the app's log (the folder and file the app's logger writes).
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.StoreReview.Abstractions;

namespace Plugin.StoreReview
{
    public class StoreReviewImplementation : IStoreReview
    {
        public Task RequestReview(bool testMode)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, $"log-{DateTime.UtcNow:yyyyMMdd}.txt"),
                $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [Information] store review requested (test mode: {testMode}){Environment.NewLine}");
            return Task.CompletedTask;
        }
    }
}
