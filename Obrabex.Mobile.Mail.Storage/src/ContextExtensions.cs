/*
 * Runs a database action against a DbContext, in async and blocking forms, and retries it when it
 * fails with a DbException whose ErrorCode is 5.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Obrabex.Mobile.Mail.Storage
{
    internal static class ContextExtensions
    {
        public static async Task InvokeWithRetriesAsync(this DbContext context, Func<DbContext, Task> action, int maxAttempts = 3)
        {
            var currentAttempt = 0;
            // maxAttempts counts total runs. With 3, failures on runs one and two each wait 500
            // ms, and a third failure rethrows. Other exceptions pass straight out, and a
            // maxAttempts of zero or less never runs the action.
            while (currentAttempt < maxAttempts)
            {
                try
                {
                    await action(context);
                }
                catch (DbException e) when (e.ErrorCode == 5)
                {
                    currentAttempt++;
                    if (currentAttempt >= maxAttempts)
                        throw;

                    await Task.Delay(500);
                    continue;
                }

                break;
            }
        }

        public static void InvokeWithRetries(this DbContext context, Action<DbContext> action, int maxAttempts = 3)
        {
            var currentAttempt = 0;
            while (currentAttempt < maxAttempts)
            {
                try
                {
                    action(context);
                }
                catch (DbException e) when (e.ErrorCode == 5)
                {
                    currentAttempt++;
                    if (currentAttempt >= maxAttempts)
                        throw;

                    // The blocking form sleeps the calling thread instead of awaiting.
                    System.Threading.Thread.Sleep(500);
                    continue;
                }

                break;
            }
        }
    }
}
