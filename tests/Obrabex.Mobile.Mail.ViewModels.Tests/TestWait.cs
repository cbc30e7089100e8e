using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace Obrabex.Mobile.Mail.ViewModels.Tests
{
    internal static class TestWait
    {
        /// <summary>Waits for work that a view model starts without awaiting it (OnNavigatedTo, commands).</summary>
        public static async Task Until(Func<bool> condition, int timeoutSeconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < timeoutSeconds, "Timed out waiting for the view model.");
                await Task.Delay(50);
            }
        }
    }
}
