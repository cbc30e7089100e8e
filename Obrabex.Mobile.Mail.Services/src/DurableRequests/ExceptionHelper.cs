/*
 * Runs an async action and turns an Exchange Web Services ErrorItemNotFound response into
 * ItemNotFoundException, with the original as inner exception; any other ServiceResponseException
 * is rethrown unchanged.
 */
using Obrabex.Mobile.Common.Exceptions;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.DurableRequests
{
    public static class ExceptionHelper
    {
        public static async Task InvokeActionWrapServiceResponseException(Func<Task> action)
        {
            try
            {
                await action.Invoke();
            }
            catch (ServiceResponseException serviceEx)
            {
                if (serviceEx.ErrorCode == ServiceError.ErrorItemNotFound)
                {
                    throw new ItemNotFoundException("Item was not found in EWS", serviceEx);
                }

                throw;
            }
        }
    }
}
