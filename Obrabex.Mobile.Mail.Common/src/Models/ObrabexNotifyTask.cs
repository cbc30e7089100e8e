using System;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Models
{
    /// <summary>
    /// Runs a task that the caller does not await; a failure is handed to the error action
    /// instead of going unobserved.
    /// </summary>
    public static class ObrabexNotifyTask
    {
        public static Task Create(Func<Task> asyncAction, Action<Exception> onError = null)
        {
            return Create(asyncAction(), onError);
        }

        public static async Task Create(Task task, Action<Exception> onError = null)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                onError?.Invoke(e);
            }
        }
    }
}
