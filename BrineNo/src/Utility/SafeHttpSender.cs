using System;
using System.Threading.Tasks;
using BrineNo.Exceptions;
using BrineNo.Resources;

namespace BrineNo.Utility
{
    /// <summary>
    /// Runs a server call and routes every outcome to the caller's handlers:
    /// - offline: failedConnectionFn, and the call is not made;
    /// - HttpCodeException: handlerFn;
    /// - any other exception: exceptionFn;
    /// - always, last: finallyFn (callers use it as a final step, e.g. to clear IsBusy).
    /// On any failure the result is default(T).
    /// </summary>
    public static class SafeHttpSender
    {
        public static async Task<T> SafeCallHttpFunction<T>(Func<Task<T>> doHttpRequestAction, Action<HttpCodeException> handlerFn,
            Action<Exception> exceptionFn, Action failedConnectionFn, Action finallyFn)
        {
            try
            {
                if (!GlobalResources.Instance.IsConnected)
                {
                    failedConnectionFn();
                    return default(T);
                }

                return await doHttpRequestAction();
            }
            catch (HttpCodeException e)
            {
                handlerFn(e);
            }
            catch (Exception e)
            {
                exceptionFn(e);
            }
            finally
            {
                finallyFn();
            }

            return default(T);
        }

        public static async Task SafeCallHttpFunction(Func<Task> doHttpRequestAction, Action<HttpCodeException> handlerFn,
            Action<Exception> exceptionFn, Action failedConnectionFn, Action finallyFn)
        {
            await SafeCallHttpFunction<object>(async () =>
            {
                await doHttpRequestAction();
                return null;
            }, handlerFn, exceptionFn, failedConnectionFn, finallyFn);
        }
    }
}
